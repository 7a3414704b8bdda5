/*
 * Drives the multi-PC network settings screen. On the machine that will host the shop database, it
 * runs a server-preparation engine, either as a dry-run check or for real, and saves the resulting
 * server role with a machine-protected app password. That saved role is what lets this PC connect
 * to its own database, issue encrypted pairing codes and register the background helper service.
 * On another PC, a pairing code is decrypted, the server is located on the LAN, and a full
 * connection diagnostic must pass before connection settings are saved. Every command reports
 * through the shared StatusMessage/IsError pair, and long commands toggle IsBusy around their
 * work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.MultiPc;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>Make this PC the shop's server, find pairing packages, and test connections.</summary>
public partial class NetworkSetupViewModel : ObservableObject
{
    /// <summary>
    /// Consulted only through CanEdit, for the MultiPcNetwork module.
    /// </summary>
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly ScopedSettingsClient _settings;

    /// <summary>
    /// Plain lookup. The ToRow methods treat a lookup that returns the key itself as a missing
    /// translation.
    /// </summary>
    private string L(string key) => _loc[key];

    /// <summary>
    /// The localized text is used as a composite format string, so its placeholders receive args in
    /// order.
    /// </summary>
    private string L(string key, params object[] args) => string.Format(_loc[key], args);
    /// <summary>
    /// Used only by RefreshTerminalsAsync, which opens a short-lived scope to resolve the terminal
    /// API client.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Restarted after a successful real preparation so it advertises the newly saved role.
    /// </summary>
    private readonly ServerBeaconHost _beaconHost;

    /// <summary>
    /// StatusMessage and IsError are always written together through Say.
    /// </summary>
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isError;
    /// <summary>
    /// Set while long commands run and cleared in their finally blocks.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Computed once in the constructor. InstallServiceAsync and RemoveServiceAsync refuse to run
    /// without it, and the only way to change it is RestartAsAdministrator.
    /// </summary>
    [ObservableProperty] private bool isElevated;
    [ObservableProperty] private string thisPcSummary = "";

    /// <summary>
    /// Filled by DetectInstances with the SQL Server instance names found in the registry.
    /// </summary>
    public ObservableCollection<string> Instances { get; } = new();
    /// <summary>
    /// Default value, replaced by the first detected instance or by a saved server role.
    /// </summary>
    [ObservableProperty] private string instanceName = "SQLEXPRESS";
    [ObservableProperty] private string databaseName = "QuadeLia";
    [ObservableProperty] private int port = 1433;
    [ObservableProperty] private string appLogin = "retailpos_app";
    [ObservableProperty] private bool disableDynamicPorts = true;
    [ObservableProperty] private bool enableMixedMode = true;
    [ObservableProperty] private bool enableBrowser = true;
    [ObservableProperty] private bool localSubnetOnly = true;
    [ObservableProperty] private bool adminUsesWindows = true;
    [ObservableProperty] private string adminUser = "sa";
    /// <summary>
    /// Write-only for the view. BuildOptions reads it only when SQL authentication is chosen for
    /// the admin account.
    /// </summary>
    public string AdminPassword { private get; set; } = "";

    /// <summary>
    /// One row per StepCompleted event from the preparer; cleared at the start of each run.
    /// </summary>
    public ObservableCollection<CheckRow> Steps { get; } = new();

    /// <summary>
    /// True when a server role existed at construction or after a successful real preparation.
    /// </summary>
    [ObservableProperty] private bool isServerPrepared;

    // -- change log ------------------------------------------------------------
    [ObservableProperty] private string changeLogText = "";

    // -- existing SQL server → pairing code -------------------------------------
    [ObservableProperty] private string? pairingPassphrase;
    /// <summary>
    /// Encrypted pairing text produced by MakePairingCode and consumed by SavePairingFile and
    /// CopyPairingCode.
    /// </summary>
    [ObservableProperty] private string? pairingCode;
    /// <summary>
    /// The description and failure sc.exe commands in InstallServiceAsync spell this name as
    /// literal text, so a rename must change them too.
    /// </summary>
    private const string ServiceName = "RetailPOSServerHost";

    /// <summary>
    /// Setting it copies the server's details into the test fields through OnSelectedServerChanged.
    /// </summary>
    [ObservableProperty] private ServerRow? selectedServer;
    [ObservableProperty] private string? pairingInput;
    [ObservableProperty] private string? pairingInputPassphrase;
    /// <summary>
    /// Reset to 0 when a scan starts, updated by the scanner's progress reports, and set to 100
    /// when the scan ends, whether it succeeded or not.
    /// </summary>
    [ObservableProperty] private int scanProgress;
    /// <summary>
    /// AddServer keeps at most one row per DeviceId.
    /// </summary>
    public ObservableCollection<ServerRow> ServersFound { get; } = new();
    /// <summary>
    /// Shared by ApplyPairingAsync and TestConnectionAsync; each of them clears it before running
    /// diagnostics.
    /// </summary>
    public ObservableCollection<CheckRow> TestResults { get; } = new();

    [ObservableProperty] private string testHost = "";
    [ObservableProperty] private int testPort = 1433;
    [ObservableProperty] private string testDatabase = "QuadeLia";
    [ObservableProperty] private string testUser = "retailpos_app";
    /// <summary>
    /// Write-only for the view. Passed untrimmed to the diagnostics, unlike the other test fields.
    /// </summary>
    public string TestPassword { private get; set; } = "";

    /// <summary>
    /// Rebuilt from the on-disk device registry by LoadKnownDevices.
    /// </summary>
    public ObservableCollection<DeviceRow> Devices { get; } = new();
    public ObservableCollection<TerminalRow> Terminals { get; } = new();

    public NetworkSetupViewModel(PermissionContext permissions, LocalizationService loc, ScopedSettingsClient settings,
        IServiceScopeFactory scopes, ServerBeaconHost beaconHost)
    {
        _permissions = permissions;
        _loc = loc;
        _settings = settings;
        _scopes = scopes;
        _beaconHost = beaconHost;

        // Elevation is read once here, so a session started without admin rights stays
        // non-elevated until the app is restarted.
        IsElevated = new RetailPOS.Network.ServerSetup.WindowsSystemAdmin().IsElevated();
        // Runs before the saved role is applied, so a saved InstanceName overrides whatever
        // DetectInstances picked.
        DetectInstances();
        // A saved role fills the form with the values used last time and marks the server as
        // prepared.
        var role = MultiPcStore.LoadServerRole();
        if (role != null)
        {
            InstanceName = role.InstanceName;
            DatabaseName = role.DatabaseName;
            Port = role.Port;
            AppLogin = role.AppLogin;
            IsServerPrepared = true;
        }
        // Each interface entry is a tuple whose Item1 is the address. An empty list or a missing
        // MAC is shown as "-".
        var ips = RetailPOS.Network.Discovery.LocalAddresses.Interfaces();
        ThisPcSummary = L("Net.ThisPc", Environment.MachineName,
            ips.Count == 0 ? "-" : string.Join(", ", ips.Select(i => i.Item1.ToString())),
            MultiPcStore.PrimaryMac() ?? "-");
        LoadKnownDevices();
        // Not awaited. RefreshTerminalsAsync catches its own exceptions and reports them through
        // Say.
        _ = RefreshTerminalsAsync();
    }

    /// <summary>
    /// Re-evaluated on every access, so a permission change takes effect without rebuilding the
    /// view model.
    /// </summary>
    private bool CanEdit => _permissions.CanEdit(PermissionModule.MultiPcNetwork);

    private void Say(string text, bool error = false)
    {
        StatusMessage = text;
        IsError = error;
    }

    /// <summary>
    /// Inverse view of AdminUsesWindows. OnAdminUsesWindowsChanged raises the change notification
    /// for this property, because it has no backing field of its own.
    /// </summary>
    public bool AdminUsesSql { get => !AdminUsesWindows;
        set => AdminUsesWindows = !value; }

    /// <summary>
    /// Each value name under the registry key is taken as an installed instance name. Any
    /// exception, such as a missing key or access denied, leaves the list empty.
    /// </summary>
    private void DetectInstances()
    {
        Instances.Clear();
        try
        {
            var sys = new RetailPOS.Network.ServerSetup.WindowsSystemAdmin();
            foreach (var name in sys.ReadRegistryValueNames(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                Instances.Add(name);
        }
        catch { /* not admin / not installed */ }
        // Only replaces the current name when instances were found and none of them matches it,
        // ignoring case. For example, with only MSSQLSERVER installed, the default SQLEXPRESS
        // becomes MSSQLSERVER.
        if (Instances.Count > 0 && !Instances.Contains(InstanceName, StringComparer.OrdinalIgnoreCase))
            InstanceName = Instances[0];
    }

    /// <summary>
    /// Relaunches the same executable with the "runas" verb, which asks Windows for elevation.
    /// </summary>
    [RelayCommand]
    private void RestartAsAdministrator()
    {
        // ProcessPath can be null or empty, in which case nothing happens.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            // If the user declines the elevation prompt, Process.Start throws Win32Exception
            // before Shutdown runs, so the current instance keeps running and shows a message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            System.Windows.Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception) { Say(L("Net.AdminDeclined"), error: true); }
    }

    // -----------------------------------------------------------------------

    private RetailPOS.Network.ServerSetup.ServerPrepareOptions BuildOptions(bool dryRun) => new()
    {
        InstanceName = InstanceName?.Trim() ?? "",
        DatabaseName = DatabaseName?.Trim() ?? "",
        TcpPort = Port,
        AppLoginName = AppLogin?.Trim() ?? "",
        DisableDynamicPorts = DisableDynamicPorts,
        EnableMixedMode = EnableMixedMode,
        EnableBrowser = EnableBrowser,
        LocalSubnetOnly = LocalSubnetOnly,
        DryRun = dryRun,
        Admin = AdminUsesWindows
            ? new RetailPOS.Network.ServerSetup.SqlAdminCredentials(true, null, null)
            : new RetailPOS.Network.ServerSetup.SqlAdminCredentials(false, AdminUser, AdminPassword),
        ExistingAppPassword = MultiPcStore.UnprotectForMachine(MultiPcStore.LoadServerRole()?.ProtectedAppPassword),
    };

    /// <summary>
    /// Both commands share RunPrepareAsync. BuildOptions trims the names, picks Windows or SQL
    /// admin credentials, and passes any password recovered from a saved role as
    /// ExistingAppPassword.
    /// </summary>
    [RelayCommand] private Task CheckOnlyAsync() => RunPrepareAsync(dryRun: true);
    [RelayCommand] private Task PrepareServerAsync() => RunPrepareAsync(dryRun: false);

    /// <summary>
    /// Order matters: permission check, confirmation (for real runs only), engine run, then role
    /// persistence. The change log is always copied to the screen at the end.
    /// </summary>
    private async Task RunPrepareAsync(bool dryRun)
    {
        if (!CanEdit) { Say(L("Net.NoPermission"), true); return; }
        // Only a real preparation asks for confirmation; a dry run goes straight ahead.
        if (!dryRun && AppDialog.Show(L("Net.ConfirmPrepare"), L("Net.PrepareTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        IsBusy = true;
        Steps.Clear();
        Say(dryRun ? L("Net.Checking") : L("Net.Preparing"));
        // A log object per run. Its Lines are copied into ChangeLogText in the finally block, so
        // the screen shows the log even after an exception.
        var log = new FileChangeLog(MultiPcStore.ChangeLogPath);
        try
        {
            var preparer = new RetailPOS.Network.ServerSetup.ServerPreparer(
                new RetailPOS.Network.ServerSetup.WindowsSystemAdmin(),
                new RetailPOS.Network.ServerSetup.SqlAdminFactory(),
                log);
            // The engine runs inside Task.Run, so this event can fire off the UI thread.
            // Dispatcher.Invoke moves the Add onto the UI thread that owns the bound collection.
            preparer.StepCompleted += r => System.Windows.Application.Current.Dispatcher.Invoke(() => Steps.Add(ToRow(r)));

            var options = BuildOptions(dryRun);
            // Task.Run keeps any synchronous work inside the preparer off the UI thread.
            var outcome = await Task.Run(() => preparer.RunAsync(options));

            // A role is saved only by a real run that succeeded and returned an app password; dry
            // runs never write it.
            if (!dryRun && outcome.Success && outcome.AppPassword != null)
            {
                // Remember the shop identity.
                var old = MultiPcStore.LoadServerRole();
                // Falls back to the machine name when the setting is empty or cannot be read.
                var shopName = await SafeBusinessNameAsync();
                MultiPcStore.SaveServerRole(new ServerRole
                {
                    ShopId = old?.ShopId ?? Guid.NewGuid().ToString("N"),
                    ShopName = shopName,
                    InstanceName = options.InstanceName,
                    DatabaseName = options.DatabaseName,
                    Port = options.TcpPort,
                    AppLogin = options.AppLoginName,
                    // Machine-protected so it survives a restart but is useless anywhere else.
                    ProtectedAppPassword = MultiPcStore.ProtectForMachine(outcome.AppPassword),
                    DiscoveryPort = options.DiscoveryUdpPort,
                });
                log.Write("server-role.json written (password stored DPAPI-protected for this PC)");
                // Enables UseOnThisPc and pairing without reopening the screen.
                IsServerPrepared = true;
                // The beacon now has a name and a protected password to advertise.
                _beaconHost.Restart();
            }
            // The engine's Success flag decides the message; failed steps are already shown in
            // Steps.
            Say(outcome.Success
                ? (dryRun ? L("Net.CheckDone") : L("Net.PrepareDone"))
                : L("Net.PrepareFailed"), error: !outcome.Success);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions go into the same change log before the finally block copies it
            // to the screen.
            log.Write("Unexpected: " + ex.Message);
            Say(L("Net.PrepareFailed") + " " + ex.Message, true);
        }
        finally
        {
            ChangeLogText = string.Join(Environment.NewLine, log.Lines);
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null setting and any exception both fall back to Environment.MachineName, so a business
    /// name is always returned.
    /// </summary>
    private async Task<string> SafeBusinessNameAsync()
    {
        try { return await _settings.GetValueAsync("General.BusinessName") ?? Environment.MachineName; }
        catch { return Environment.MachineName; }
    }

    private CheckRow ToRow(RetailPOS.Network.ServerSetup.StepResult r)
    {
        // Friendly phrase when we know the step; raw title otherwise.
        var key = StepKey(r.Id);
        string title;
        var t = _loc[key];
        // A lookup that returns the key means no translation exists, and the engine's own title is
        // shown instead.
        title = t != key ? t : r.Title;

        // Translated hint for failed or skipped steps; the engine's fix text is the fallback.
        string? fix = null;
        // Only Failed and Skipped steps get a hint; other statuses leave fix null.
        if (r.Status == RetailPOS.Network.ServerSetup.StepStatus.Failed ||
            r.Status == RetailPOS.Network.ServerSetup.StepStatus.Skipped)
        {
            var hintKey = key + ".Hint";
            var hint = _loc[hintKey];
            // A translated hint replaces the engine's FixHint, except for the "instance" step,
            // where the engine text is appended after a space. With no translation, the raw
            // FixHint is used.
            fix = hint != hintKey ? hint + (r.Id == "instance" ? " " + r.FixHint : "") : r.FixHint;
        }

        // Changed and Ok share the tick but differ in colour. Failed, and any status not listed,
        // shows a red cross.
        var (icon, brush) = r.Status switch
        {
            RetailPOS.Network.ServerSetup.StepStatus.Changed => ("✔", System.Windows.Media.Brushes.SeaGreen),
            RetailPOS.Network.ServerSetup.StepStatus.Ok => ("✔", System.Windows.Media.Brushes.SteelBlue),
            RetailPOS.Network.ServerSetup.StepStatus.WouldChange => ("➜", System.Windows.Media.Brushes.DarkOrange),
            RetailPOS.Network.ServerSetup.StepStatus.Skipped => ("–", System.Windows.Media.Brushes.Gray),
            _ => ("✖", System.Windows.Media.Brushes.Firebrick),
        };
        // The key comes from the enum name, e.g. WouldChange gives "Net.Status.WouldChange".
        var word = L("Net.Status." + r.Status);
        // The detail line joins the localized status word and the engine's detail with " - ".
        return new CheckRow(title, $"{word} - {r.Detail}", fix, icon, brush);
    }

    /// <summary>Resource key for a step id (the OS name is not what cashiers should see).</summary>
    private static string StepKey(string id) => id switch
    {
        "fw-udp1434" => "Net.Step.FwBrowser",
        _ when id.StartsWith("fw-tcp") => "Net.Step.FwSql",
        _ when id.StartsWith("fw-udp") => "Net.Step.FwDiscovery",
        "svc-auto" => "Net.Step.SvcAuto",
        _ => "Net.Step." + char.ToUpperInvariant(id[0]) + id[1..],
    };

    // --------------------------------------------------------- use on this PC

    [RelayCommand] private async Task UseOnThisPcAsync()
    {
        // Permission is checked before the saved role is read, so no secrets are touched without
        // it.
        if (!CanEdit) { Say(L("Net.NoPermission"), true); return; }

        // A missing role, or a password that UnprotectForMachine cannot recover, both stop here
        // with the same "prepare first" message.
        var role = MultiPcStore.LoadServerRole();
        var password = MultiPcStore.UnprotectForMachine(role?.ProtectedAppPassword);
        if (role == null || password == null)
        {
            Say(L("Net.PrepareFirst"), true);
            return;
        }

        // If this PC is currently using SQLite, the confirmation says so plainly.
        var current = DatabaseConnectionSettingsStore.Load();
        // Only a current SQLite provider gets the stronger warning; a missing or other provider
        // uses the normal text.
        var warn = current?.Provider == Infrastructure.Persistence.DatabaseProvider.Sqlite
            ? L("Net.ConfirmUseHereFromSqlite")
            : L("Net.ConfirmUseHere");
        if (AppDialog.Show(warn, L("Net.UseHereTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        IsBusy = true;
        Say(L("Net.CreatingTables"));
        try
        {
            // Connects over TCP to localhost on the role's port, using the app login with SQL
            // authentication. Only an encrypted copy of the password is stored in the settings.
            var settings = new DatabaseConnectionSettings
            {
                Provider = Infrastructure.Persistence.DatabaseProvider.SqlServer,
                ServerName = DatabaseConnectionSettings.TcpDataSource("localhost", role.Port),
                DatabaseName = role.DatabaseName,
                UseWindowsAuth = false,
                SqlUsername = role.AppLogin,
                EncryptedSqlPassword = DatabaseConnectionSettingsStore.EncryptPassword(password),
                ServerInstanceName = role.InstanceName,
                ServerPort = role.Port,
                ShopId = role.ShopId,
            };

            // The connection string is built from the plain password and is used only for the
            // seeding run below.
            var cs = settings.BuildConnectionString(password);
            // Seeding runs on a worker thread against a fresh SQL Server context before anything
            // is saved, so a failure leaves the stored connection settings unchanged.
            await Task.Run(async () =>
            {
                var options = Infrastructure.Persistence.SqlServerCompatibility
                    .UseRetailPosSqlServer(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<Infrastructure.Persistence.SqlServerRetailPosDbContext>(), cs)
                    .Options;
                await using var db = new Infrastructure.Persistence.SqlServerRetailPosDbContext(options);
                await Infrastructure.Persistence.DbSeeder.SeedAsync(db);
            });

            // Reached only after seeding succeeded.
            DatabaseConnectionSettingsStore.Save(settings);
            // The profile label adds " (server)" to the shop name.
            ClientProfileStore.AddOrTouch(role.ShopName + " (server)", settings);
            Say(L("Net.UseHereDone"));
            PromptRestart();
        }
        catch (Exception ex) { Say(L("Net.UseHereFailed") + " " + ex.Message, true); }
        finally { IsBusy = false; }
    }

    // ------------------------------------------------- existing SQL server → pairing code

    [RelayCommand]
    private void MakePairingCode()
    {
        // Same preconditions as UseOnThisPc: edit permission, a saved role and a recoverable app
        // password.
        if (!CanEdit) { Say(L("Net.NoPermission"), true); return; }

        var role = MultiPcStore.LoadServerRole();
        var password = MultiPcStore.UnprotectForMachine(role?.ProtectedAppPassword);
        if (role == null || password == null)
        {
            Say(L("Net.PrepareFirst"), true);
            return;
        }

        // The package carries the plain SQL password and expires 24 hours after it is made.
        // LastKnownIp is the first local address, or null when there is none.
        var package = new RetailPOS.Network.Pairing.PairingPackage
        {
            ShopName = role.ShopName,
            ShopId = role.ShopId,
            ServerDeviceId = MultiPcStore.DeviceId,
            ServerMachineName = Environment.MachineName,
            LastKnownIp = RetailPOS.Network.Discovery.LocalAddresses.Get().FirstOrDefault()?.ToString(),
            Port = role.Port,
            InstanceName = role.InstanceName,
            DatabaseName = role.DatabaseName,
            SqlLogin = role.AppLogin,
            SqlPassword = password,
            DiscoveryPort = role.DiscoveryPort,
            ExpiresUtc = DateTime.UtcNow.AddHours(24),
        };
        // A new passphrase on every call, so making a code again replaces both the code and its
        // passphrase.
        var passphrase = RetailPOS.Network.ServerSetup.PasswordGenerator.GeneratePassphrase();
        PairingPassphrase = passphrase;
        // ApplyPairingAsync needs both the code and this passphrase to decrypt the package.
        PairingCode = RetailPOS.Network.Pairing.PairingCodec.Encrypt(package, passphrase);
        new FileChangeLog(MultiPcStore.ChangeLogPath).Write("Pairing code made (valid 24 h; passphrase and password not logged)");
        Say(L("Net.PairingMade"));
    }

    [RelayCommand]
    private void SavePairingFile()
    {
        // Makes a code on demand. If that was refused (no permission or no role), PairingCode
        // stays empty, the reason is already in the status, and the method returns.
        if (string.IsNullOrEmpty(PairingCode)) { MakePairingCode(); if (string.IsNullOrEmpty(PairingCode)) return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Pairing file (*.bqpair)|*.bqpair", FileName = Environment.MachineName + ".bqpair" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only the encrypted code is written. The passphrase is not in the file, so it has to
            // be passed on separately.
            System.IO.File.WriteAllText(dlg.FileName, PairingCode);
            Say(L("Net.PairingSaved", dlg.FileName));
        }
        catch (Exception ex) { Say(ex.Message, error: true); }
    }

    [RelayCommand]
    private void CopyPairingCode()
    {
        if (string.IsNullOrEmpty(PairingCode)) return;
        // Clipboard failures are ignored without any message.
        try { Clipboard.SetText(PairingCode); Say(L("Net.Copied")); } catch { }
    }

    // --------------------------------------------------------- small file/tool helpers

    [RelayCommand]
    private void OpenNetworkSettings()
    {
        // Classic Windows network connections dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ncpa.cpl") { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private void OpenChangeLog()
    {
        try
        {
            // Opens the log with its associated program; does nothing when the file does not exist
            // yet.
            if (System.IO.File.Exists(MultiPcStore.ChangeLogPath))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MultiPcStore.ChangeLogPath) { UseShellExecute = true });
        }
        catch { }
    }

    // ---------------------------------------------------------- change notifications

    partial void OnAdminUsesWindowsChanged(bool value) => OnPropertyChanged(nameof(AdminUsesSql));

    /// <summary>
    /// A null selection leaves the test fields as they were. The machine name is preferred over the
    /// IP when it is non-empty, and TestDatabase is overwritten only when the server advertised a
    /// database name.
    /// </summary>
    partial void OnSelectedServerChanged(ServerRow? value)
    {
        if (value == null) return;
        TestHost = value.MachineName.Length > 0 ? value.MachineName : value.Ip;
        TestPort = value.Port;
        if (!string.IsNullOrEmpty(value.Database)) TestDatabase = value.Database!;
    }

    // -------------------------------------------------------------- background service

    private static string ServiceExePath =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "RetailPOS.ServerHost.exe");

    [RelayCommand]
    private async Task InstallServiceAsync()
    {
        // Checks run in order: permission, elevation, then presence of the helper executable next
        // to the app.
        if (!CanEdit) { Say(L("Net.NoPermission"), true); return; }
        if (!IsElevated) { Say(L("Net.NeedAdmin"), true); return; }
        if (!System.IO.File.Exists(ServiceExePath))
        {
            Say(L("Net.ServiceMissing", ServiceExePath), true);
            return;
        }

        // All service changes go through sc.exe.
        var sys = new RetailPOS.Network.ServerSetup.WindowsSystemAdmin();
        var log = new FileChangeLog(MultiPcStore.ChangeLogPath);

        // Idempotent: remove any previous registration (ignore "not found"), then create fresh.
        await sys.RunAsync("sc.exe", $"stop {ServiceName}");
        await sys.RunAsync("sc.exe", $"delete {ServiceName}");
        // sc.exe expects a space after "binPath=", "start=" and "DisplayName=". The escaped quotes
        // make the command line read binPath= "\"<path>\"", so a path with spaces stays one
        // executable path.
        var create = await sys.RunAsync("sc.exe",
            $"create {ServiceName} binPath= \"\\\"{ServiceExePath}\\\"\" start= delayed-auto DisplayName= \"QuadeLia server helper\"");
        await sys.RunAsync("sc.exe", @"description RetailPOSServerHost ""Answers the POS tills' 'where is the server?' question on the local network. Holds no data.""");
        // Keep it alive if it ever crashes.
        await sys.RunAsync("sc.exe", "failure RetailPOSServerHost reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        // Only the create result decides the message; the start exit code is just written to the
        // log.
        var start = await sys.RunAsync("sc.exe", $"start {ServiceName}");
        log.Write($"Background service install: create exit {create.ExitCode}, start exit {start.ExitCode}");
        Say(create.Success ? L("Net.ServiceInstalled") : (L("Net.ServiceFailed") + " " + create.Output.Trim()), error: !create.Success);
    }

    [RelayCommand]
    private async Task RemoveServiceAsync()
    {
        // A missing permission and missing elevation both produce the same "need admin" message.
        if (!CanEdit || !IsElevated) { Say(L("Net.NeedAdmin"), true); return; }
        var sys = new RetailPOS.Network.ServerSetup.WindowsSystemAdmin();
        // The stop result is ignored; the delete result decides success or failure.
        await sys.RunAsync("sc.exe", $"stop {ServiceName}");
        var delete = await sys.RunAsync("sc.exe", $"delete {ServiceName}");
        new FileChangeLog(MultiPcStore.ChangeLogPath).Write($"Background service removed (exit {delete.ExitCode})");
        Say(delete.Success ? L("Net.ServiceRemoved") : delete.Output.Trim(), error: !delete.Success);
    }

    // ----------------------------------------------------- client: locate + test

    /// <summary>Quick broadcast: who on this LAN is sharing a POS server?</summary>
    [RelayCommand]
    private async Task FindServersAsync()
    {
        // Each returned beacon goes through AddServer, which drops repeated DeviceIds and records
        // new servers in the device registry.
        IsBusy = true;
        ServersFound.Clear();
        Say(L("Net.Searching"));
        try
        {
            var client = new RetailPOS.Network.Discovery.BeaconClient();
            var beacons = await client.BroadcastAsync("", 1600);
            foreach (var b in beacons) AddServer(b);
            // Zero answers are reported as an error so the message stands out.
            Say(beacons.Count == 0 ? L("Net.NoServerFound") : L("Net.ServersFound", beacons.Count), error: beacons.Count == 0);
        }
        catch (Exception ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The address is taken from where the beacon was seen, then the first address it advertised,
    /// then an empty string.
    /// </summary>
    private void AddServer(RetailPOS.Network.Discovery.DiscoveryProtocol.Beacon b)
    {
        var ip = b.SeenFromIp ?? b.Addresses.FirstOrDefault() ?? "";
        // A duplicate DeviceId returns before RememberDevice, so only the first beacon per device
        // updates the registry.
        if (ServersFound.Any(s => s.DeviceId == b.DeviceId)) return;
        ServersFound.Add(new ServerRow(b.MachineName, ip, b.SqlPort, b.InstanceName, b.DatabaseName, b.ShopName, b.AppVersion, b.DeviceId));
        RememberDevice(b.DeviceId, b.MachineName, ip, mac: null, "Server");
    }

    /// <summary>
    /// Only fills PairingInput (trimmed); the user still enters the passphrase and runs
    /// ApplyPairingAsync.
    /// </summary>
    [RelayCommand]
    private void LoadPairingFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Pairing file (*.bqpair)|*.bqpair|All files|*.*" };
        if (dlg.ShowDialog() != true) return;
        try { PairingInput = System.IO.File.ReadAllText(dlg.FileName).Trim(); }
        catch (Exception ex) { Say(ex.Message, error: true); }
    }

    /// <summary>
    /// Nothing is saved until the package decrypts and every diagnostic stage comes back Ok.
    /// </summary>
    [RelayCommand]
    private async Task ApplyPairingAsync()
    {
        if (!CanEdit) { Say(L("Net.NoPermission"), true); return; }

        RetailPOS.Network.Pairing.PairingPackage pkg;
        // Null inputs are treated as empty strings. PairingException messages are mapped to
        // friendly text by TranslatePairing.
        try { pkg = RetailPOS.Network.Pairing.PairingCodec.Decrypt(PairingInput ?? "", PairingInputPassphrase ?? ""); }
        catch (RetailPOS.Network.Pairing.PairingException ex) { Say(TranslatePairing(ex.Message), true); return; }

        IsBusy = true;
        TestResults.Clear();
        Say(L("Net.LookingForServer", pkg.ServerMachineName));
        try
        {
            // Where is the server right now? Order: last known IP → hostname → broadcast
            // (matched by DeviceId, so a shared beacon from another shop is rejected).
            var locator = new RetailPOS.Network.Discovery.ServerLocator(new RetailPOS.Network.Discovery.BeaconClient(pkg.DiscoveryPort));
            var locate = await locator.LocateAsync(new RetailPOS.Network.Discovery.KnownServer(
                pkg.ServerDeviceId, pkg.ServerMachineName, pkg.LastKnownIp, pkg.ShopId, pkg.Port, pkg.InstanceName));

            // When the server was found by host name, the machine name is used. Otherwise the live
            // locate IP is preferred, then the package's last IP, then the machine name. For
            // example, a server found by broadcast at a new address connects to that new address.
            var host = !locate.Found || locate.Method != RetailPOS.Network.Discovery.LocateMethod.HostName
                ? locate.Ip ?? pkg.LastKnownIp ?? pkg.ServerMachineName : pkg.ServerMachineName;
            // A beacon's advertised SQL port overrides the package's port.
            var port = locate.Beacon?.SqlPort ?? pkg.Port;
            // Not finding the server adds a warning row but does not stop the attempt; the
            // diagnostics below still decide the outcome.
            if (!locate.Found) TestResults.Add(new CheckRow(L("Net.Step.Locate"), L("Net.BeaconSilent"), L("Net.BeaconSilent.Hint"), "!", System.Windows.Media.Brushes.DarkOrange));

            // Prove the whole path with the SAME diagnostics pipeline as manual entry.
            var diag = new RetailPOS.Network.Diagnostics.ConnectionDiagnostics();
            // Uses the same DiagTarget shape that TestConnectionAsync builds from the form.
            var stages = await diag.RunAsync(new RetailPOS.Network.Diagnostics.DiagTarget(host, port, null, pkg.DatabaseName, false, pkg.SqlLogin, pkg.SqlPassword));
            foreach (var s in stages) TestResults.Add(ToRow(s));

            // Block pairing unless every stage passed.
            var unreachable = stages.Any(s => s.Status != RetailPOS.Network.Diagnostics.DiagStatus.Ok);
            // Any stage that is not Ok counts here, including Skipped, so nothing is saved unless
            // the whole path passed.
            if (unreachable)
            {
                // The rows already in TestResults show which stage failed; no settings are
                // written.
                Say(L("Net.PairingTestFailed"), error: true);
                return;
            }

            // Remember this as the active connection.
            // Trust the LIVE locate result first: if the server has a new IP, this PC
            // must reconnect to the new one, not the one inside a stale/old .bqpair.
            var settings = new DatabaseConnectionSettings
            {
                Provider = Infrastructure.Persistence.DatabaseProvider.SqlServer,
                ServerName = DatabaseConnectionSettings.TcpDataSource(host, port),
                DatabaseName = pkg.DatabaseName,
                UseWindowsAuth = false,
                SqlUsername = pkg.SqlLogin,
                EncryptedSqlPassword = DatabaseConnectionSettingsStore.EncryptPassword(pkg.SqlPassword),
                ServerDeviceId = pkg.ServerDeviceId,
                ServerHostName = pkg.ServerMachineName,
                ServerLastIp = locate.Ip ?? pkg.LastKnownIp,
                ServerPort = port,
                ServerInstanceName = pkg.InstanceName,
                ShopId = pkg.ShopId,
                DiscoveryPort = pkg.DiscoveryPort,
            };
            // Replaces this PC's active connection; the restart prompt below applies it.
            DatabaseConnectionSettingsStore.Save(settings);
            // A blank shop name falls back to the database name for the profile label.
            ClientProfileStore.AddOrTouch(string.IsNullOrWhiteSpace(pkg.ShopName) ? pkg.DatabaseName : pkg.ShopName, settings);
            // May raise an IP-change warning through Say, which the success message below then
            // replaces.
            RememberDevice(pkg.ServerDeviceId, pkg.ServerMachineName, locate.Ip ?? pkg.LastKnownIp, null, "Server");

            // The pasted code and passphrase are cleared only after a successful apply.
            PairingInput = null;
            PairingInputPassphrase = null;
            Say(L("Net.PairingApplied", pkg.ServerMachineName));
            PromptRestart();
        }
        catch (Exception ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Matches on the exception text. "passphrase" is tested first, so a message containing both
    /// words maps to WrongPassphrase; anything else maps to Invalid.
    /// </summary>
    private string TranslatePairing(string message)
    {
        if (message.Contains("passphrase", StringComparison.OrdinalIgnoreCase)) return L("Net.Pairing.WrongPassphrase");
        if (message.Contains("expired", StringComparison.OrdinalIgnoreCase)) return L("Net.Pairing.Expired");
        return L("Net.Pairing.Invalid");
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // A blank host stops before any diagnostics run.
        if (string.IsNullOrWhiteSpace(TestHost)) { Say(L("Net.EnterHost"), true); return; }
        IsBusy = true;
        TestResults.Clear();
        try
        {
            var diag = new RetailPOS.Network.Diagnostics.ConnectionDiagnostics();
            var stages = await diag.RunAsync(new RetailPOS.Network.Diagnostics.DiagTarget(
                TestHost.Trim(), TestPort, null, TestDatabase.Trim(), false, TestUser.Trim(), TestPassword));
            foreach (var s in stages) TestResults.Add(ToRow(s));
            // Skipped counts as not OK here, the same rule pairing uses.
            var ok = stages.All(s => s.Status == RetailPOS.Network.Diagnostics.DiagStatus.Ok);
            // Any stage that is not Ok turns the summary into a failure.
            Say(ok ? L("Net.TestOk") : L("Net.TestFailed"), error: !ok);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The key is built from the stage id with its first letter capitalised; for example, an id
    /// "login" would look up "Net.Diag.Login".
    /// </summary>
    private CheckRow ToRow(RetailPOS.Network.Diagnostics.DiagStage s)
    {
        // Friendly translation per stage; the engine's wording stays as the detail/fix.
        var key = "Net.Diag." + char.ToUpperInvariant(s.Id[0]) + s.Id[1..];
        var t = _loc[key];
        var title = t != key ? t : s.Title;
        // Only Ok and Skipped have their own look; every other status shows as a failure.
        var (icon, brush) = s.Status switch
        {
            RetailPOS.Network.Diagnostics.DiagStatus.Ok => ("✔", System.Windows.Media.Brushes.SeaGreen),
            RetailPOS.Network.Diagnostics.DiagStatus.Skipped => ("–", System.Windows.Media.Brushes.Gray),
            _ => ("✖", System.Windows.Media.Brushes.Firebrick),
        };
        // Detail and fix text come from the engine unchanged; only the title is translated.
        return new CheckRow(title, s.Detail, s.Fix, icon, brush);
    }

    /// <summary>Real probe scan of the local subnet — finds every device (not only
    /// RetailPOS ones) and remembers the answering servers' IP↔MAC.</summary>
    [RelayCommand]
    private async Task ScanNetworkAsync()
    {
        // ScanProgress starts at 0 here and is set to 100 in the finally block, even after a
        // failure.
        IsBusy = true;
        Say(L("Net.Scanning"));
        ScanProgress = 0;
        try
        {
            // A Progress<int> created on the UI thread posts its callbacks back to that thread, so
            // setting the bound property from the worker is safe.
            var progress = new Progress<int>(p => ScanProgress = p);
            // Probes every local interface's subnet, using the Port field of the prepare form as
            // the SQL port to test.
            var found = await Task.Run(() => new RetailPOS.Network.Discovery.SubnetScanner().ScanAsync(
                RetailPOS.Network.Discovery.LocalAddresses.Interfaces(), Port, progress: progress));
            // The OS ARP cache adds MAC + device type for hosts the probe can't open.
            var arp = new Dictionary<string, string>();
            // The ARP table parse is optional; any failure leaves an empty map, and devices are
            // then saved without a MAC.
            try { var r = await new RetailPOS.Network.ServerSetup.WindowsSystemAdmin().RunAsync("arp.exe", "-a"); arp = RetailPOS.Network.Discovery.ArpParser.Parse(r.Output); } catch { }

            foreach (var f in found)
            {
                // cachedMac stays null when the IP is not in the ARP map.
                arp.TryGetValue(f.Ip, out var cachedMac);
                if (f.Beacon != null) AddServer(f.Beacon); // a RetailPOS server answered
                var name = f.Beacon?.MachineName ?? f.HostName ?? f.Ip;
                // Hosts without a beacon are keyed "ip:<address>". Their role is "SQL Server" when
                // the SQL port answered and "PC" otherwise.
                RememberDevice(f.Beacon?.DeviceId ?? "ip:" + f.Ip, name, f.Ip, cachedMac,
                    f.Beacon != null ? "Server" : (f.SqlPortOpen ? "SQL Server" : "PC"));
            }
            // The list is reloaded from the registry file, which RememberDevice has just updated.
            LoadKnownDevices();
            Say(L("Net.ScanDone", found.Count));
        }
        catch (Exception ex) { Say(ex.Message, true); }
        finally { IsBusy = false; ScanProgress = 100; }
    }

    /// <summary>Register a device in the shop's device list (IP + MAC memory).</summary>
    private void RememberDevice(string deviceId, string name, string? ip, string? mac, string role)
    {
        // The registry file is loaded, updated and saved on every call; any exception is
        // swallowed.
        try
        {
            var reg = RetailPOS.Network.Health.DeviceRegistry.Load(MultiPcStore.DeviceRegistryPath);
            var change = reg.Remember(deviceId, name, ip, mac, role, DateTime.UtcNow);
            reg.Save(MultiPcStore.DeviceRegistryPath);
            // A non-null change from Remember is shown as an error-styled warning, but only for
            // servers. The message includes the device name, the returned change and the new IP.
            if (change != null && role == "Server")
                Say(L("Net.IpChanged", name, change, ip!), error: true); // visible warning
        }
        catch { /* best effort */ }
    }

    /// <summary>Known shop devices, servers first, then by IP.</summary>
    private void LoadKnownDevices()
    {
        // Servers sort first (true orders above false under OrderByDescending), then by LastIp as
        // text, so the last part "10" comes before "9".
        Devices.Clear();
        foreach (var d in RetailPOS.Network.Health.DeviceRegistry.Load(MultiPcStore.DeviceRegistryPath).Devices.OrderByDescending(d => d.Role == "Server").ThenBy(d => d.LastIp))
        {
            // Previous IPs are shown only when there are any.
            var prev = d.PreviousIps.Count == 0 ? "" : L("Net.PreviousIps", string.Join(", ", d.PreviousIps));
            // Spaces are removed from the role for its resource key, e.g. "SQL Server" →
            // "Net.Role.SQLServer". Ids starting "ip:" are shown as no id, and last-seen is shown
            // in local time with the short "g" format.
            Devices.Add(new DeviceRow(
                d.LastIp ?? "", d.MachineName, d.Mac, L("Net.Role." + d.Role.Replace(" ", "")), prev,
                d.DeviceId.StartsWith("ip:") ? null : d.DeviceId, // hide DHCP-only keys
                d.LastSeenUtc.ToLocalTime().ToString("g")));
        }
    }

    /// <summary>This server's till health (UTC offsets shown in shop local time).</summary>
    [RelayCommand]
    private async Task RefreshTerminalsAsync()
    {
        // Any failure, including resolving or calling the API, is shown through Say. If the call
        // fails, the existing rows stay as they were, because Clear comes after it.
        try
        {
            // The scope, and the client resolved from it, are disposed when the method ends.
            using var scope = _scopes.CreateScope();
            var health = scope.ServiceProvider.GetRequiredService<Client.Core.ApiClient.ITerminalApiClient>();
            var list = await health.GetTerminalHealthAsync();
            // Captured once, so every terminal's status is judged against the same instant.
            var now = DateTime.UtcNow;
            Terminals.Clear();
            foreach (var t in list)
            {
                // Marks the server's timestamp as UTC so the later ToLocalTime conversion treats
                // it as UTC.
                var terminalHealth = new RetailPOS.Network.Health.TerminalHealth(
                    t.Id, t.Name, t.MachineName, t.AppVersion,
                    t.LastSeenAtUtc is { } s ? DateTime.SpecifyKind(s, DateTimeKind.Utc) : null, t.LatencyMs);
                // The status string picks both the resource key (with spaces removed) and the
                // colour: Online is green, Offline is red, anything else is grey.
                var status = terminalHealth.Status(now);
                Terminals.Add(new TerminalRow(t.Id, t.Name, t.MachineName,
                    L("Net.Term." + status.Replace(" ", "")),
                    terminalHealth.LastSeenUtc?.ToLocalTime().ToString("g") ?? "-",
                    t.AppVersion, t.LastIp,
                    t.LatencyMs is { } ms ? ms + " ms" : "-",
                    t.HasOpenShift,
                    status == "Online" ? System.Windows.Media.Brushes.SeaGreen
                      : status == "Offline" ? System.Windows.Media.Brushes.Firebrick
                      : System.Windows.Media.Brushes.Gray));
            }
        }
        catch (Exception ex) { Say(ex.Message, error: true); }
    }

    /// <summary>
    /// Declining keeps the app running with the new settings saved. Accepting starts a new instance
    /// when ProcessPath is known and then shuts this one down.
    /// </summary>
    private void PromptRestart()
    {
        if (AppDialog.Show(L("Net.RestartNow"), L("Net.PrepareTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe)) System.Diagnostics.Process.Start(exe);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex) { Say(ex.Message, error: true); }
    }
}
