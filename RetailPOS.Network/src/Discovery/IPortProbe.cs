using System.Net;

namespace RetailPOS.Network.Discovery;

/// <summary>Whether a TCP port is open right now - a wrapper around
/// <see cref="System.Net.Sockets.TcpClient"/> in production, substitutable
/// for tests.</summary>
public interface IPortProbe
{
    /// <summary>
    /// The timeout is in milliseconds and the token must be supplied.
    /// </summary>
    Task<bool> IsOpenAsync(
        IPAddress ip, int port, int timeoutMs, CancellationToken ct);
}
