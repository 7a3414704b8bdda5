using System.Net;
using System.Net.NetworkInformation;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// IPv4 subnet arithmetic for the discovery sweep on the station's own subnet.
/// </summary>
public static class SubnetMath
{
    public static IPAddress BroadcastAddress(IPAddress address, IPAddress mask)
    {
        var a = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        var b = new byte[4];
        for (var i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
        return new IPAddress(b);
    }

    /// <summary>
    /// The usable host addresses on <paramref name="address"/> / <paramref name="mask"/>, nearest to
    /// the station's own address first, capped at <paramref name="max"/> (a /24 is fine; a
    /// misconfigured /16 must not become a 65,000 datagram fan-out), returned in address order.
    ///
    /// Only the network and broadcast addresses and the station's own address are left out.
    /// </summary>
    public static List<IPAddress> Hosts(IPAddress address, IPAddress mask, int max = 1022)
    {
        var self = ToUInt(address);
        var m = ToUInt(mask);
        var network = self & m;
        var broadcast = network | ~m;
        var list = new List<IPAddress>();
        // The gap between network and broadcast is 1 for a /31 and 0 for a /32, leaving no host
        // addresses between them.
        if (broadcast - network < 2) return list; // /31 or /32 - nothing to sweep

        var all = new List<uint>();
        for (var x = network + 1; x < broadcast; x++)
            if (x != self)
                all.Add(x);

        // Nearest first, cut at max, then re-sorted ascending. For .37 on a /24, all 253 other
        // hosts fit. On a /16 only the 1022 nearest survive. At equal distance, the lower address
        // stays first because OrderBy is stable.
        foreach (var h in all.OrderBy(h => Math.Abs((long)h - self)).Take(max).OrderBy(h => h))
            list.Add(FromUInt(h));
        return list;
    }

    public static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
        => (ToUInt(a) & ToUInt(mask)) == (ToUInt(b) & ToUInt(mask));

    public static uint ToUInt(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        // The first octet goes in the high byte, so integer order matches address order.
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    public static IPAddress FromUInt(uint v)
        => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

}
