using System.Net;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// Asks a till a discovery question. Production is a UDP client; tests
/// substitute a simulator that answers with beacons built from
/// <see cref="DiscoveryProtocol"/>.
/// </summary>
public interface IBeaconQuery
{
    /// <summary>Unicast: return the beacon that one specific device answers for
    /// the Shop ID, or times out.</summary>
    Task<DiscoveryProtocol.Beacon> QueryAsync(
        IPAddress address, string shopId, int timeoutMs, CancellationToken ct = default);

    /// <summary>Broadcast variant of the question - every till on that subnet
    /// answers with its own beacon.</summary>
    Task<IReadOnlyList<DiscoveryProtocol.Beacon>> BroadcastAsync(
        string shopId, int timeoutMs, CancellationToken ct = default);
}
