using System.Net;
using System.Net.Sockets;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// Resolves a machine name to the addresses it currently has. This is the "DHCP moved it" step - the
/// name is the only identifier that survives a lease change, so when the remembered IP goes dead it
/// is asked again through here.
/// </summary>
public interface IHostResolver
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct = default);
}

/// <summary>The real resolver, over <see cref="Dns.GetHostAddressesAsync(string, CancellationToken)"/>.</summary>
public sealed class DnsHostResolver : IHostResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct = default)
    {
        try
        {
            // AddressFamily.InterNetwork only: the discovery sweep works on IPv4 addresses.
            var addrs = await Dns.GetHostAddressesAsync(host, ct);
            // Only IPv4 addresses are kept, so an IPv6-only host gives an empty list.
            return addrs.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        }
        catch
        {
            // Any failure, cancellation included, gives an empty list, so the locator moves on to
            // the broadcast instead of throwing.
            return Array.Empty<IPAddress>();
        }
    }
}
