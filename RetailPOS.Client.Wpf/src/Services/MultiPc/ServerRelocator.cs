namespace RetailPOS.Client.Wpf.Services.MultiPc;

using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Network.Discovery;
using RetailPOS.Network.Health;

/// <summary>
/// Keeps a client following its server when the server's address changes —
/// a renewed lease, or a different router after the shop moved.
///
/// The server is looked for by its device id. When it answers at a new address,
/// the stored connection is rewritten to point there and a notice is left for
/// the operator. Anything that goes wrong leaves the stored connection as it was.
/// </summary>
public static class ServerRelocator
{
    /// <summary>Set when the last relocation changed the stored connection; null otherwise.</summary>
    public static string? LastChangeNotice { get; private set; }

    /// <summary>
    /// Returns the settings only when the stored connection was rewritten. It returns null when the
    /// connection is unchanged, does not apply, the server is not found, or any step fails.
    /// </summary>
    public static async Task<DatabaseConnectionSettings?> TryRelocateAsync(
        DatabaseConnectionSettings saved, CancellationToken ct = default)
    {
        // Only a SQL Server connection tied to a known server device id can be followed. Any other
        // connection is returned as null and left untouched.
        if (string.IsNullOrEmpty(saved.ServerDeviceId)
            || saved.Provider != DatabaseProvider.SqlServer)
            return null;

        try
        {
            var locator = new ServerLocator(new BeaconClient(saved.DiscoveryPort ?? 47831), null);
            var known = new KnownServer(
                saved.ServerDeviceId!, saved.ServerHostName, saved.ServerLastIp,
                saved.ShopId ?? "", saved.ServerPort ?? 1433, saved.ServerInstanceName);

            var found = await locator.LocateAsync(known, 800, ct);
            if (!found.Found || found.Ip is null) return null;

            // The device registry is updated whenever the server answers, even if its address is
            // the same.
            Remember(found, saved);

            // With the address unchanged there is nothing to save and no notice to leave.
            if (!found.IpChanged) return null;

            saved.ServerLastIp = found.Ip;

            // The stored host name is kept only for a host-name answer and only when one is stored.
            // Otherwise the new IP is written.
            var host = !string.IsNullOrEmpty(saved.ServerHostName)
                       && found.Method == LocateMethod.HostName
                ? saved.ServerHostName!            // names come back useful: keep it
                : found.Ip;

            // The port comes from the beacon's SQL port, then the stored port, then 1433.
            saved.ServerName =
                DatabaseConnectionSettings.TcpDataSource(host, found.Beacon?.SqlPort ?? saved.ServerPort ?? 1433);

            // If Save throws, the catch returns null and no notice is set.
            DatabaseConnectionSettingsStore.Save(saved);
            LastChangeNotice = found.Message +
                " The connection was updated. Ask the shop to reserve this address for the server in the router (DHCP reservation).";
            return saved;
        }
        catch
        {
            return null;   // relocation is best-effort; the app starts regardless
        }
    }

    /// <summary>
    /// Every failure here is swallowed, so registry trouble never stops a relocation.
    /// </summary>
    private static void Remember(LocateResult found, DatabaseConnectionSettings saved)
    {
        try
        {
            var registry = DeviceRegistry.Load(MultiPcStore.DeviceRegistryPath);
            registry.Remember(saved.ServerDeviceId, found.Beacon?.MachineName ?? saved.ServerHostName ?? "",
                              found.Ip, null, "Server", DateTime.UtcNow);
            registry.Save(MultiPcStore.DeviceRegistryPath);
        }
        catch { /* bookkeeping only */ }
    }
}
