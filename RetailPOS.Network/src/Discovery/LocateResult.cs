namespace RetailPOS.Network.Discovery;

/// <summary>How a server was found, in the order the locator tries.</summary>
public enum LocateMethod
{
    LastIp,
    Vpn,
    HostName,
    Broadcast,
    None
}

/// <summary>
/// IpChanged is true when Ip differs from KnownServer.LastIp. Ip is null only when Found is false.
/// </summary>
public sealed record LocateResult(
    bool Found,
    string? Ip,
    LocateMethod Method,
    bool IpChanged,
    DiscoveryProtocol.Beacon? Beacon,
    string Message);
