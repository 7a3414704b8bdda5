namespace RetailPOS.Network.Discovery;

/// <summary>How the server was found, or <see cref="None"/> if it was not.
/// </summary>
public enum LocateMethod
{
    /// <summary>
    /// None is zero, so an unset value means the server was not found.
    /// </summary>
    None = 0,
    LastIp = 1,
    HostName = 2,
    Broadcast = 3,
    Vpn = 4,
}
