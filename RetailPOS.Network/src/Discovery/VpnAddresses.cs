using System.Net;
using System.Net.NetworkInformation;

namespace RetailPOS.Network.Discovery;

/// <summary>Tailscale's CGNAT range — never a valid LAN subnet.</summary>
public static class VpnAddresses
{
    public const string Range = "100.64.0.0/10";

    public static bool IsVpn(IPAddress? ip)
    {
        // Null and non-IPv4 addresses never count as VPN.
        if (ip?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
        var b = ip.GetAddressBytes();
        return b[0] == 100 && (b[1] & 0xC0) == 0x40;
    }

    public static bool IsVpn(string? ip) => IPAddress.TryParse(ip, out var a) && IsVpn(a);

    /// <summary>First VPN IPv4 address the machine owns.</summary>
    public static IPAddress? Local() => LocalAddresses.Get().FirstOrDefault(IsVpn);

    /// <summary>
    /// Picks by the order LocalAddresses.Get() returns.
    /// </summary>
    public static IPAddress? FirstLan() => LocalAddresses.Get().FirstOrDefault(a => !IsVpn(a));

    /// <summary>Every LAN NIC that owns a non-VPN IPv4 address (the scanner's sweep list).</summary>
    public static IReadOnlyList<(IPAddress Ip, IPAddress Mask)> LanInterfaces() =>
        LocalAddresses.Interfaces().Where(i => !IsVpn(i.Address)).ToList();
}
