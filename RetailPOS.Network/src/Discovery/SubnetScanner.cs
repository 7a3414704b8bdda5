/*
 * Finds SQL Server candidates on the local network. ScanAsync expands each interface's address and
 * mask into host addresses through SubnetMath.Hosts and removes duplicates. It checks every host
 * with an IPortProbe and a BeaconClient, keeping at most 64 hosts in flight through a semaphore,
 * and collects the hosts that respond under a lock. It then resolves their host names one at a
 * time and sorts the list.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace RetailPOS.Network.Discovery;

public sealed record FoundDevice(
    string Ip, string? HostName, string? Mac, bool SqlPortOpen, DiscoveryProtocol.Beacon? Beacon)
{
    /// <summary>A device that answered the beacon or has the SQL port open — a server candidate.</summary>
    public bool LooksLikeServer => Beacon is not null || SqlPortOpen;
}

public interface IPortProbe
{
    Task<bool> IsOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct);
}

public sealed class TcpPortProbe : IPortProbe
{
    public async Task<bool> IsOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var client = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source enforces the per-connect timeout while still following the caller's
        // token, so either one ends ConnectAsync with an exception.
        cts.CancelAfter(timeoutMs);
        try
        {
            await client.ConnectAsync(ip, port, cts.Token);
            return true;
        }
        catch
        {
            // A refused connection, a timeout and a caller cancellation all read as closed, so
            // cancellation never escapes from this method.
            return false;
        }
    }
}

/// <summary>
/// Finds devices on the LAN. Probes every host of each interface's subnet for an open SQL port and a
/// beacon reply, at most 64 hosts at a time, then reports only responders.
/// </summary>
public sealed class SubnetScanner
{
    private readonly IPortProbe _probe;
    private readonly BeaconClient _beacon;

    public SubnetScanner(IPortProbe? probe = null, BeaconClient? beacon = null)
    {
        _probe = probe ?? new TcpPortProbe();
        _beacon = beacon ?? new BeaconClient(DiscoveryProtocol.UdpPort);
    }

    public async Task<List<FoundDevice>> ScanAsync(
        IEnumerable<(IPAddress Ip, IPAddress Mask)> interfaces,
        int sqlPort,
        string? shopId = null,
        IProgress<int>? progress = null,
        int perHostTimeoutMs = 350,
        CancellationToken ct = default)
    {
        // Unique candidate set across every LAN interface.
        var targets = new List<IPAddress>();
        foreach (var (ip, mask) in interfaces)
            targets.AddRange(SubnetMath.Hosts(ip, mask, 1022));
        targets = targets.Distinct().ToList();

        var results = new List<FoundDevice>();
        var done = 0;
        var gate = new SemaphoreSlim(64);

        await Task.WhenAll(targets.Select(async ip =>
        {
            await gate.WaitAsync(ct);
            try
            {
                // The port probe and the beacon query run one after the other, so a slot stays
                // taken through both waits.
                var sqlOpen = await _probe.IsOpenAsync(ip, sqlPort, perHostTimeoutMs, ct);
                var beacon = await _beacon.QueryAsync(ip, shopId, perHostTimeoutMs, ct);
                if (sqlOpen || beacon is not null)
                    lock (results) results.Add(new FoundDevice(ip.ToString(), HostName: null, Mac: null, sqlOpen, beacon));
            }
            catch (OperationCanceledException) { }
            finally
            {
                gate.Release();
                // Reports a whole percentage of hosts finished. For example, with 254 targets the
                // 127th completion gives 127*100/254 = 50.
                progress?.Report(Interlocked.Increment(ref done) * 100 / Math.Max(1, targets.Count));
            }
        }));

        // Resolve names for responders.
        for (var i = 0; i < results.Count; i++)
        {
            string? host = null;
            try
            {
                host = (await Dns.GetHostEntryAsync(results[i].Ip, ct)).HostName;
            }
            catch { }
            // Records are immutable, so `with` stores a copy. A failed lookup leaves HostName
            // null.
            results[i] = results[i] with { HostName = host };
        }

        // Beacon responders come first, then hosts with an open SQL port, then hosts in numeric
        // address order rather than string order.
        return results
            .OrderByDescending(r => r.Beacon is not null)
            .ThenByDescending(r => r.SqlPortOpen)
            .ThenBy(r => SubnetMath.ToUInt(IPAddress.Parse(r.Ip)))
            .ToList();
    }
}
