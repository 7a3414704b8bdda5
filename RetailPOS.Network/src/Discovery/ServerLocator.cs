using System.Net;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// Finds this station's server every time its address might have changed.
///
/// The order is by how cheap and how certain each answer is:
/// <list type="number">
/// <item><description>the remembered IP itself - one datagram, on a stable network this ends the whole thing;</description></item>
/// <item><description>the remembered VPN IP;</description></item>
/// <item><description>the machine name through DNS (the only one that survives a DHCP move on a flat LAN);</description></item>
/// <item><description>a broadcast as the last resort - and only if those asked a silent room.</description></item>
/// </list>
///
/// Every candidate is confirmed by its device-ID in the reply, never on name or beacon alone.
/// </summary>
public sealed class ServerLocator
{
    private readonly IBeaconQuery _beacon;
    private readonly IHostResolver _resolver;

    public ServerLocator(IBeaconQuery beacon, IHostResolver? resolver = null)
    {
        _beacon = beacon;
        _resolver = resolver ?? new DnsHostResolver();
    }

    /// <summary>
    /// Tries remembered IP → VPN IP → machine name → broadcast. No dialog is ever built here.
    ///
    /// When every strategy is exhausted the result is not found and carries a
    /// <see cref="LocateResult.Message"/> for the caller to show; a retry is a new
    /// <c>LocateAsync</c> call.
    /// </summary>
    public async Task<LocateResult> LocateAsync(
        KnownServer known, int timeoutMs = 800, CancellationToken ct = default)
    {
        // Beacon.DeviceId is never null, so a null known.DeviceId confirms nothing and every step
        // ends not found.
        bool Confirms(DiscoveryProtocol.Beacon? b) => b is not null && b.DeviceId == known.DeviceId;

        // 1. The remembered address itself.
        if (IPAddress.TryParse(known.LastIp, out var last))
        {
            // Worst case with defaults and one resolved address: 800 + 800 + 800 + 1600 = 4000 ms
            // before giving up.
            var b = await _beacon.QueryAsync(last, known.ShopId, timeoutMs, ct);
            if (Confirms(b))
                return new(true, last.ToString(), LocateMethod.LastIp, false, b,
                           "Server found at its usual address.");
        }

        // 2. The VPN address - reachable where the LAN side is not.
        if (IPAddress.TryParse(known.VpnIp, out var vpn) && known.VpnIp != known.LastIp)
        {
            var b = await _beacon.QueryAsync(vpn, known.ShopId, timeoutMs, ct);
            if (Confirms(b))
                return new(true, vpn.ToString(), LocateMethod.Vpn, vpn.ToString() != known.LastIp, b,
                           "Server found over the private VPN.");
        }

        // 3. The machine name - the identifier that survives a lease change.
        if (!string.IsNullOrWhiteSpace(known.HostName))
        {
            // Addresses are tried one at a time in resolver order, and the first confirmed reply
            // wins.
            foreach (var ip in await _resolver.ResolveAsync(known.HostName!, ct))
            {
                var b = await _beacon.QueryAsync(ip, known.ShopId, timeoutMs, ct);
                if (Confirms(b))
                {
                    // Plain string comparison: a null LastIp always counts as moved, and the
                    // message then reads "(was )".
                    bool moved = ip.ToString() != known.LastIp;
                    return new(true, ip.ToString(), LocateMethod.HostName, moved, b,
                               moved ? $"Server found by its name at a NEW address {ip} (was {known.LastIp})."
                                     : "Server found by its name.");
                }
            }
        }

        // 4. The broadcast last resort - and only after every targeted strategy above has refused.
        var hit = (await _beacon.BroadcastAsync(known.ShopId, timeoutMs * 2, ct))
                      .FirstOrDefault(Confirms);
        // The broadcast gets twice the per-query timeout (1600 ms at the default 800) to collect
        // replies from the whole network. Only the first reply carrying the right device id
        // counts.
        if (hit is not null)
        {
            // The packet's source address is preferred because it provably reached this PC. The
            // self-reported list is the fallback, and with neither the search ends not found.
            var from = hit.SeenFromIp ?? hit.Addresses.FirstOrDefault();
            if (from is not null)
            {
                bool moved = from != known.LastIp;
                return new(true, from, LocateMethod.Broadcast, moved, hit,
                           moved ? $"Server found on the network at a NEW address {from} (was {known.LastIp})."
                                 : "Server found on the network.");
            }
        }

        return new(false, null, LocateMethod.None, false, null,
                   "The server could not be found. Check that the server PC is on, the POS program or its background service is running, and this PC is on the same network.");
    }
}
