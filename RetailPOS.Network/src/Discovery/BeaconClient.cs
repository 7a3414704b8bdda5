using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Network.Discovery;

/// <summary>Queries a known IP directly, or sweeps the local subnets for responders.</summary>
public sealed class BeaconClient : IBeaconQuery
{
    private readonly int _port;

    public BeaconClient(int port = DiscoveryProtocol.UdpPort) => _port = port;

    /// <summary>
    /// Ask one specific address. This is the fast path — try it before paying for a sweep.
    ///
    /// A subtlety: the answer may not come from the address we asked. On a
    /// multi-homed server the reply leaves via the interface the kernel routes to the
    /// destination, so we take the ANSWER's source — the terminal already reached us there,
    /// and that address is the one worth saving.
    /// </summary>
    public async Task<DiscoveryProtocol.Beacon?> QueryAsync(
        IPAddress address, string shopId, int timeoutMs, CancellationToken ct = default)
    {
        // A fresh socket on an ephemeral port per query; the reply returns to that port.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var req = DiscoveryProtocol.BuildRequest(shopId);
        // The send happens before the timer starts, so timeoutMs covers only the wait for a reply.
        await udp.SendAsync(req, req.Length, new IPEndPoint(address, _port));

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline for the whole wait, not per datagram. Timeout, caller cancellation and a
        // "port unreachable" answer (Windows reports it as a connection reset) all end in null,
        // never an exception.
        cts.CancelAfter(timeoutMs);
        try
        {
            // Loop: a malformed datagram must not end the wait.
            while (true)
            {
                var got = await udp.ReceiveAsync(cts.Token);
                if (!DiscoveryProtocol.TryParseReply(got.Buffer, out var b) || b is null) continue;

                // Overwritten with the address the reply actually came from.
                b.SeenFromIp = got.RemoteEndPoint.Address.ToString();
                return b;
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { return null; }
    }

    /// <summary>
    /// Find servers without knowing any address — what the "Find server" button does.
    ///
    /// Limited broadcast (255.255.255.255) only ever leaves via the default route, which is
    /// usually the PPP/VPN interface, never the LAN. So we broadcast per LAN interface as well.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveryProtocol.Beacon>> BroadcastAsync(
        string shopId, int timeoutMs, CancellationToken ct = default)
    {
        // A later reply from the same device replaces the earlier one, so the last address to
        // arrive wins.
        var found = new Dictionary<string, DiscoveryProtocol.Beacon>();  // DeviceId dedups multi-IP servers

        // EnableBroadcast is required before sending to any broadcast address.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var req = DiscoveryProtocol.BuildRequest(shopId);

        // The set collapses duplicates, e.g. two adapters on the same subnet produce one target.
        var targets = new HashSet<IPAddress> { IPAddress.Broadcast };
        foreach (var (addr, mask) in LocalAddresses.Interfaces())
        {
            var bcast = SubnetMath.BroadcastAddress(addr, mask);
            targets.Add(bcast);
        }

        foreach (var t in targets)
        {
            // A failed send to one target does not stop the others.
            try { await udp.SendAsync(req, req.Length, new IPEndPoint(t, _port)); }
            catch (SocketException) { /* unreachable broadcast on a dead adapter */ }
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Replies are collected for the full timeout with no early exit, so every server answering
        // in time is listed.
        cts.CancelAfter(timeoutMs);
        try
        {
            while (true)
            {
                var got = await udp.ReceiveAsync(cts.Token);
                if (!DiscoveryProtocol.TryParseReply(got.Buffer, out var b) || b is null) continue;

                b.SeenFromIp = got.RemoteEndPoint.Address.ToString();
                found[b.DeviceId] = b;
            }
        }
        catch (OperationCanceledException) { }

        // Empty if nobody answered; order carries no meaning.
        return found.Values.ToList();
    }
}
