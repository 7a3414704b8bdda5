namespace RetailPOS.Network.Discovery;

/// <summary>
/// What this PC knew about the server when it last held a working connection - the yardstick every
/// candidate found on the network is measured against. The device id is the verdict; the shop id is
/// passed along with each query so that another shop on the same LAN can be told apart.
/// </summary>
public sealed record KnownServer(
    string? DeviceId,
    string? HostName,
    string? LastIp,
    string? ShopId,
    int Port,
    string? InstanceName,
    string? VpnIp = null);
