using RetailPOS.Network.Discovery;

namespace RetailPOS.Client.Wpf.Services.MultiPc;

/// <summary>
/// Lifecycle of the UDP discovery beacon for THIS process.
/// </summary>
/// <remarks>
/// The beacon answers only when a server role is configured on this machine.
/// Call <see cref="StartIfServer"/> at startup and <see cref="Restart"/> after the
/// role changes.
/// </remarks>
public sealed class ServerBeaconHost : IDisposable
{
    private BeaconResponder? _responder;

    /// <summary>True only when this machine is a configured retailer server and is answering.</summary>
    public bool IsRunning => _responder is not null;

    /// <summary>Start answering discovery for the configured role; a no-op on a client machine.</summary>
    public void StartIfServer()
    {
        try
        {
            var role = MultiPcStore.LoadServerRole();
            // A second call while answering does nothing. Restart disposes first so the role is
            // re-read.
            if (role is null || _responder is not null) return;

            // Role values are fixed when the responder starts. Edits to the saved role reach the
            // beacon only through Restart.
            var deviceId = MultiPcStore.DeviceId;
            var responder = new BeaconResponder(
                () => new DiscoveryProtocol.Beacon
                {
                    DeviceId = deviceId,
                    MachineName = Environment.MachineName,
                    ShopId = role.ShopId,
                    ShopName = role.ShopName,
                    SqlPort = role.Port,
                    InstanceName = role.InstanceName,
                    DatabaseName = role.DatabaseName,
                    AppVersion = MultiPcStore.AppVersion
                },
                role.DiscoveryPort);

            // A responder that fails to start is disposed at once, and IsRunning stays false.
            if (responder.Start())
                _responder = responder;
            else
                responder.Dispose();
        }
        catch
        {
            // Discovery is best-effort.
        }
    }

    /// <summary>Stop and re-read the role — for when it has just changed.</summary>
    public void Restart()
    {
        Dispose();
        StartIfServer();
    }

    public void Dispose()
    {
        _responder?.Dispose();
        _responder = null;
    }
}
