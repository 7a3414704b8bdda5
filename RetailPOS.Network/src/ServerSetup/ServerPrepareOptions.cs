namespace RetailPOS.Network.ServerSetup;

/// <summary>How to log in to SQL Server for the prepare step: Windows authentication, or a SQL login.</summary>
public sealed record SqlAdminCredentials(bool UseWindowsAuth, string? UserName, string? Password);

/// <summary>What <see cref="ServerPreparer"/> sets up, and whether it only reports (dry run).</summary>
public sealed class ServerPrepareOptions
{
    public string InstanceName { get; init; } = "SQLEXPRESS";
    public string DatabaseName { get; init; } = "RetailPOS";
    public int TcpPort { get; init; } = 1433;
    public string AppLoginName { get; init; } = "retailpos_app";
    public bool DisableDynamicPorts { get; init; } = true;
    public bool EnableMixedMode { get; init; } = true;
    public bool EnableBrowser { get; init; } = true;
    public bool LocalSubnetOnly { get; init; } = true;
    /// <summary>With <see cref="LocalSubnetOnly"/>, the firewall rules also admit the private VPN range.</summary>
    public bool AllowVpn { get; init; } = true;
    public int DiscoveryUdpPort { get; init; } = Discovery.DiscoveryProtocol.UdpPort;
    public bool DryRun { get; init; }
    public SqlAdminCredentials Admin { get; init; } = new(true, null, null);
    /// <summary>The app login's current password; null makes the preparer generate a new one.</summary>
    public string? ExistingAppPassword { get; init; }

    /// <summary>An empty name or MSSQLSERVER is the default instance.</summary>
    public bool IsDefaultInstance =>
        string.IsNullOrWhiteSpace(InstanceName)
        || InstanceName.Trim().Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Windows service of the instance: MSSQLSERVER, or MSSQL$NAME for a named one.</summary>
    public string ServiceName => IsDefaultInstance ? "MSSQLSERVER" : "MSSQL$" + InstanceName.Trim();
}
