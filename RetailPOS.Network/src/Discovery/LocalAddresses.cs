/*
 * Lists this machine's IPv4 unicast addresses with their masks, skipping adapters that are not up,
 * loopback adapters and 169.254 link-local addresses. Get returns only the addresses, taken from
 * the same list. If enumeration throws NetworkInformationException, the list returned holds
 * whatever was collected before the failure, possibly nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RetailPOS.Network.Discovery;

/// <summary>The IPv4 addresses (and their masks) of this machine's active, non-loopback adapters.</summary>
public static class LocalAddresses
{
    public static IReadOnlyList<IPAddress> Get() =>
        Interfaces().Select(i => i.Address).ToList();

    public static IReadOnlyList<(IPAddress Address, IPAddress Mask)> Interfaces()
    {
        var list = new List<(IPAddress Address, IPAddress Mask)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    // Skip link-local (169.254.x.x): no DHCP, not a usable LAN address.
                    var bytes = ua.Address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254) continue;

                    // The mask travels with the address so a caller such as the beacon sweep can
                    // compute each subnet's broadcast address.
                    list.Add((ua.Address, ua.IPv4Mask));
                }
            }
        }
        catch (NetworkInformationException) { }
        return list;
    }
}
