/*
 * Drives a settings screen that copies the current SQLite database into a new SQL Server database
 * by asking the running API to do the work. The form fields are combined by
 * BuildDestinationConnectionString, which both the test command and the upgrade command use. Each
 * command first returns early if another command is running or the user lacks edit permission, and
 * each shares IsBusy, StatusMessage and IsError to report to the view. A successful upgrade saves
 * the new SQL Server settings and a matching profile, then offers to restart the app so it
 * reconnects with them.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class DatabaseUpgradeViewModel : ObservableObject
{
    // Talks to the running API, which is the one that actually migrates
    // the database.
    private readonly IDatabaseUpgradeApiClient _api;
    /// <summary>
    /// Checked on every command through EnsureCanEdit, not only when the screen opens.
    /// </summary>
    private readonly PermissionContext _permissions;

    // Shown as a read-only notice when this machine is in SQLite mode: an
    // in-place upgrade only ever moves an SQLite database to SQL Server.
    [ObservableProperty] private bool isSqliteInstall;

    /// <summary>
    /// Starting values shown in the form; the user can change any of them before testing or
    /// upgrading.
    /// </summary>
    [ObservableProperty] private string serverName = @"localhost\SQLEXPRESS";
    [ObservableProperty] private string databaseName = "ArabianPOS";
    [ObservableProperty] private bool useWindowsAuth = true;
    [ObservableProperty] private string sqlUsername = string.Empty;
    [ObservableProperty] private string sqlPassword = string.Empty;

    /// <summary>
    /// StatusMessage and IsError are always set together, so the view can style the message as an
    /// error or as a success.
    /// </summary>
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isError;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Each of the four progress fields raises a change for ProgressText too, so the single bound
    /// label refreshes whenever any part of the progress changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private string progressStage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int tablesDone;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int tablesTotal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private string? currentTable;

    public DatabaseUpgradeViewModel(IDatabaseUpgradeApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;

        // Decided from the saved connection settings rather than from whether
        // a local database file happens to exist on disk.
        var saved = DatabaseConnectionSettingsStore.Load();
        IsSqliteInstall = saved?.Provider == DatabaseProvider.Sqlite;
    }

    /// <summary>
    /// With stage "Copying", 3 done, 10 total and current table "Orders", this yields "Copying
    /// (3/10: Orders)". With a total of 0, such as before the API reports table counts, it yields
    /// just the stage text.
    /// </summary>
    public string ProgressText =>
        TablesTotal != 0
            ? $"{ProgressStage} ({TablesDone}/{TablesTotal}{(CurrentTable is null ? "" : ": " + CurrentTable)})"
            : ProgressStage;

    /// <summary>
    /// Returns false and leaves an error message for the view, so callers only need to return when
    /// it fails.
    /// </summary>
    private bool EnsureCanEdit()
    {
        if (_permissions.CanEdit(PermissionModule.DatabaseUpgrade))
        {
            return true;
        }

        StatusMessage = "You don't have permission to upgrade the database.";
        IsError = true;
        return false;
    }

    private string BuildDestinationConnectionString()
        => DatabaseConnectionSettings.BuildSqlServerConnectionString(
            ServerName, DatabaseName, UseWindowsAuth, SqlUsername, SqlPassword);

    /// <summary>
    /// Runs a connection test through the API only, without changing any saved settings.
    /// </summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Stops a second click from starting a test while a test or upgrade is still running.
        if (IsBusy) return;
        if (!EnsureCanEdit()) return;
        IsBusy = true;
        IsError = false;
        StatusMessage = "Testing connection...";
        try
        {
            var result = await _api.TestSqlServerConnectionAsync(BuildDestinationConnectionString());
            StatusMessage = result.Success
                ? "Connected successfully."
                : "Could not connect: " + result.Message;
            // A failure the API reports and an exception thrown on the way both end as an error
            // message, never as an unhandled fault.
            IsError = !result.Success;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not connect: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartUpgradeAsync()
    {
        if (IsBusy) return;
        if (!EnsureCanEdit()) return;

        // Demo installs and installs without a licence can't move to SQL
        // Server; already activated installs stay allowed.
        if (DemoMode.IsActive || !LicenseGateService.HoldsLicence())
        {
            StatusMessage = "SQL Server is available after the software is activated. Activate it first (the Activate button in the yellow bar), then upgrade here.";
            IsError = true;
            return;
        }

        // Credentials are not checked here. Only the server and database names must be present
        // before the confirmation prompt.
        if (string.IsNullOrWhiteSpace(ServerName) || string.IsNullOrWhiteSpace(DatabaseName))
        {
            StatusMessage = "Enter the SQL Server name and a database name first.";
            IsError = true;
            return;
        }

        // Any answer other than Yes, including closing the dialog, cancels before anything
        // changes.
        if (AppDialog.Show(
                $"This will create a new database \"{DatabaseName}\" on \"{ServerName}\" and copy " +
                $"every table, row, and index from your current SQLite database into it. " +
                $"Your SQLite file will NOT be modified or deleted - it stays on disk as a backup. " +
                $"Once the copy finishes successfully, the app will restart connected to SQL Server.\n\nContinue?",
                "Upgrade to SQL Server",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Clears the progress from any earlier attempt so the label starts fresh instead of
        // showing old counts.
        IsBusy = true;
        IsError = false;
        TablesDone = 0;
        TablesTotal = 0;
        CurrentTable = null;
        ProgressStage = "Starting...";
        StatusMessage = string.Empty;
        try
        {
            var destConnectionString = BuildDestinationConnectionString();
            // IProgress<T> always calls back on whatever SynchronizationContext
            // was captured at construction - which here is the UI thread, so
            // the bindings below update safely without a manual Dispatcher.
            var progress = new Progress<DatabaseUpgradeProgressDto>(p =>
            {
                ProgressStage = p.Stage;
                TablesDone = p.TablesDone;
                TablesTotal = p.TablesTotal;
                CurrentTable = p.CurrentTable;
            });

            var result = await _api.UpgradeToSqlServerAsync(destConnectionString, progress);

            // On failure nothing is saved, so the app keeps its current connection settings.
            if (!result.Success)
            {
                StatusMessage = result.Message;
                IsError = true;
                return;
            }

            // Persist both in the shared connection settings and in the
            // per-user profile list, using the database name as the profile
            // name.
            var newSettings = new DatabaseConnectionSettings
            {
                Provider = DatabaseProvider.SqlServer,
                ServerName = ServerName,
                DatabaseName = DatabaseName,
                UseWindowsAuth = UseWindowsAuth,
                SqlUsername = UseWindowsAuth ? null : SqlUsername,
            };
            // The password is saved only in encrypted form, and only for SQL authentication. With
            // Windows authentication the username is also left null.
            if (!UseWindowsAuth && !string.IsNullOrEmpty(SqlPassword))
            {
                newSettings.EncryptedSqlPassword =
                    DatabaseConnectionSettingsStore.EncryptPassword(SqlPassword);
            }
            DatabaseConnectionSettingsStore.Save(newSettings);
            // Runs only after the main settings are saved, so the profile list holds the same
            // settings the app will read on restart.
            ClientProfileStore.AddOrTouch(DatabaseName, newSettings);

            StatusMessage = result.Message;
            // The success message is set before the restart prompt, so it is already showing if
            // the user declines to restart.
            PromptRestart();
        }
        catch (Exception ex)
        {
            StatusMessage = "Upgrade failed: " + ex.Message + "\n\nYour original SQLite database was not modified.";
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Static because it uses no view-model state. It only asks the user and, if they agree,
    /// relaunches the app.
    /// </summary>
    private static void PromptRestart()
    {
        var answer = AppDialog.Show(
            "Upgrade complete. Restart the app now to connect to SQL Server?",
            "Upgrade Complete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // MainModule can be null, and so can FileName, which is why a missing path is handled
            // with a manual-restart notice instead of an exception.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                AppDialog.Show("Could not determine the app's own executable path to restart automatically. Please close and reopen the app manually to finish the upgrade.", "Upgrade Complete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The new process starts before this one shuts down. If the start throws, the catch
            // returns, so the current app keeps running and the user is told to reopen it
            // manually.
            Process.Start(exePath);
        }
        catch (Exception ex)
        {
            AppDialog.Show("Could not automatically restart the app: " + ex.Message + "\n\nPlease reopen it manually to finish the upgrade.", "Upgrade Complete", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached only when the new process started without an error.
        System.Windows.Application.Current.Shutdown();
    }
}
