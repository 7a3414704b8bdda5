using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Network.Discovery;

/// <summary>
/// The server's half of discovery: listens for a ping and answers with its current address.
///
/// Bound to all interfaces: discovery is a LAN feature.
/// </summary>
public sealed class BeaconResponder : IDisposable
{
    private readonly Func<DiscoveryProtocol.Beacon> _info;
    private readonly int _port;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public BeaconResponder(Func<DiscoveryProtocol.Beacon> info, int port = DiscoveryProtocol.UdpPort)
    {
        _info = info;
        _port = port;
    }

    /// <summary>
    /// After a successful Start this is the port actually bound, which matters when 0 asks the OS
    /// to choose. Otherwise it is the configured port.
    /// </summary>
    public int Port => ((IPEndPoint?)_udp?.Client.LocalEndPoint)?.Port ?? _port;

    /// <summary>Start listening. Returns false (rather than throwing) if the port is taken.</summary>
    public bool Start()
    {
        try
        {
            _udp = new UdpClient(AddressFamily.InterNetwork);
            // Must be set before Bind to take effect.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => LoopAsync(_cts.Token));
            return true;
        }
        catch (SocketException)
        {
            // Failure leaves no socket behind, so Start can be tried again.
            _udp?.Dispose();
            _udp = null;
            return false;
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _udp is not null)
        {
            try
            {
                var got = await _udp.ReceiveAsync(ct);

                // Anything that is not a valid request is dropped without a reply.
                if (!DiscoveryProtocol.TryParseRequest(got.Buffer, out var req) || req is null) continue;

                // A query naming a different shop is for someone else's server — stay quiet
                // rather than offer a wrong shop's address.
                var b = _info();
                // An empty shop id on either side matches any shop; only two non-empty, different
                // ids keep the server silent.
                if (!string.IsNullOrEmpty(req.ShopId) && !string.IsNullOrEmpty(b.ShopId) && req.ShopId != b.ShopId) continue;

                // If no address is known, answer with every local one.
                if (b.Addresses.Length == 0)
                {
                    // The fallback list is read per request, so it follows adapters coming and
                    // going.
                    b.Addresses = LocalAddresses.Get().Select(a => a.ToString()).ToArray();
                }

                var reply = DiscoveryProtocol.BuildReply(b);
                // Sent to the sender's own endpoint, so the client's ephemeral port receives it.
                await _udp.SendAsync(reply, reply.Length, got.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { await Task.Delay(200, CancellationToken.None); }
            catch (Exception) { /* never let malformed input kill the responder */ }
        }
    }

    public void Dispose()
    {
        // Cancel first so the pending receive ends as a cancellation.
        _cts?.Cancel();
        _udp?.Dispose();
        _udp = null;
    }
}
