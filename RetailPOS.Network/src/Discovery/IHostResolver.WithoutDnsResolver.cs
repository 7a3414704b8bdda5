using System.Net;

namespace RetailPOS.Network.Discovery;

/// <summary>Host name lookup - <c>System.Net.Dns</c> in production,
/// substitutable for tests.</summary>
public interface IHostResolver
{
    /// <summary>
    /// Same shape as IDiagNet.ResolveAsync, except the token is optional here.
    /// </summary>
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken ct = default);
}
