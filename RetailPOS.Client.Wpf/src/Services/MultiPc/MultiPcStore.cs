using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RetailPOS.Network.ServerSetup;

namespace RetailPOS.Client.Wpf.Services.MultiPc;

/// <summary>
/// What a retailer-server machine is: which shop it serves, under which name, on
/// which SQL Server instance/port. Persisted as JSON in
/// <c>ProgramData\ArabianPOS\server-role.json</c>.
/// </summary>
public sealed class ServerRole
{
    /// <summary>Stable shop identity.</summary>
    public string ShopId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// ShopId's initializer runs on every construction, so a file without ShopId loads with a fresh
    /// 32-hex-digit id.
    /// </summary>
    public string ShopName { get; set; } = "";

    public string InstanceName { get; set; } = "SQLEXPRESS";
    public string DatabaseName { get; set; } = "ArabianPOS";
    public int Port { get; set; } = 1433;

    /// <summary>SQL login the server process uses.</summary>
    public string AppLogin { get; set; } = "retailpos_app";

    /// <summary>DPAPI-sealed with the machine scope; see <see cref="MultiPcStore"/>.</summary>
    public string? ProtectedAppPassword { get; set; }

    public int DiscoveryPort { get; set; } = 47831;

    /// <summary>
    /// Same for this default: a file without it gets the load time.
    /// </summary>
    public DateTime PreparedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Paths, version and JSON plumbing shared by the whole multi-PC surface.</summary>
public static class MultiPcStore
{
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS");

    public static string ServerRolePath => Path.Combine(Folder, "server-role.json");
    public static string DeviceRegistryPath => Path.Combine(Folder, "known-devices.json");
    public static string ChangeLogPath => Path.Combine(Folder, "logs", "network-setup.log");

    public static string AppVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The stable per-machine terminal id.</summary>
    public static string DeviceId => LocalTerminalIdentityStore.GetOrCreateMachineGuid();

    public static ServerRole? LoadServerRole()
    {
        try
        {
            // A missing, unreadable or malformed file all yield null, the same as "not a server".
            // A file holding just null does too.
            return File.Exists(ServerRolePath)
                ? JsonSerializer.Deserialize<ServerRole>(File.ReadAllText(ServerRolePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveServerRole(ServerRole role)
    {
        Directory.CreateDirectory(Folder);
        // Replaces the whole file; the folder is created first because ProgramData may not have it
        // yet.
        File.WriteAllText(ServerRolePath, JsonSerializer.Serialize(role, new JsonSerializerOptions { WriteIndented = true }));
    }

    // ---- DPAPI (machine scope)

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RetailPOS.ServerRole.v1");

    /// <summary>
    /// LocalMachine scope lets any account on this machine unseal the value, but not another
    /// machine. Unprotect must use the same Entropy, so changing that string orphans every saved
    /// password.
    /// </summary>
    public static string ProtectForMachine(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine));

    public static string? UnprotectForMachine(string? protectedText)
    {
        // Null or empty means no password was stored.
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.LocalMachine));
        }
        catch
        {
            // Bad Base64, a file copied from another machine, or different entropy all come back
            // as null.
            return null;
        }
    }

    // ---- identity

    /// <summary>The machine's primary adapter MAC, "-"-separated uppercase.</summary>
    public static string? PrimaryMac()
    {
        try
        {
            // Takes the first qualifying adapter in OS enumeration order. Six address bytes print
            // as "0A-1B-2C-3D-4E-5F".
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                    && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            return nic is null ? null : string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid — best-effort, never throws.</summary>
    public static string? WindowsMachineGuid()
    {
        try
        {
            return new WindowsSystemAdmin().ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// File-backed <see cref="IChangeLog"/> with an in-memory list for the screen.
/// </summary>
public sealed class FileChangeLog : IChangeLog
{
    private readonly string _path;

    public List<string> Lines { get; } = new();

    public FileChangeLog(string path) => _path = path;

    public void Write(string line)
    {
        // Local time, not UTC, followed by two spaces.
        var stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}";
        Lines.Add(stamped);
        try
        {
            // The path must include a directory part; the null-forgiving operator assumes it does.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, stamped + Environment.NewLine);
        }
        catch
        {
            // The displayed list still updates; only the disk copy is best-effort.
        }
    }
}
