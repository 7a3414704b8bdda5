using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// Backs the Settings page's "Client Profiles" section - the list of remembered
/// client PC profiles on this device, with a button to add a new one
/// (opens the Database Setup window)
/// and buttons to switch to or remove each one.
///
/// Switching/adding both end with a friendly restart prompt rather than trying
/// to seamlessly flip the app's whole database/DI plumbing in-process - the
/// plumbing isn't built around being cheaply rebuilt mid-session, and a restart
/// is a much safer way to guarantee a clean state. On confirm, the app's own
/// exe is relaunched on its own and then this instance shuts down, so the user
/// just sees the new window come up.
/// </summary>
public partial class ClientProfilesViewModel : ObservableObject
{
    private readonly PermissionContext _permissions;

    public ObservableCollection<ClientProfileRow> Profiles { get; } = [];

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isError;

    public ClientProfilesViewModel(PermissionContext permissions)
    {
        _permissions = permissions;
        LoadProfiles();
    }

    private void LoadProfiles()
    {
        var activeSettings = DatabaseConnectionSettingsStore.Load();
        var all = ClientProfileStore.LoadAll();

        // Cleared first so reloading after an add or remove doesn't duplicate rows.
        Profiles.Clear();
        // Most recently used first; a profile never used sorts by when it was created.
        foreach (var profile in all.OrderByDescending(p => p.LastUsedAt ?? p.CreatedAt))
        {
            // A profile counts as active only if its provider matches the saved settings and, for
            // SQLite, the file path matches, otherwise both server and database names match, all
            // ignoring case. With no saved settings nothing is marked active.
            var isActive = activeSettings is not null
                && profile.Connection.Provider == activeSettings.Provider
                && (activeSettings.Provider == DatabaseProvider.Sqlite
                    ? string.Equals(activeSettings.SqlitePath, profile.Connection.SqlitePath, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(activeSettings.ServerName, profile.Connection.ServerName, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(activeSettings.DatabaseName, profile.Connection.DatabaseName, StringComparison.OrdinalIgnoreCase));

            Profiles.Add(new ClientProfileRow(profile, isActive));
        }
    }

    [RelayCommand]
    private void AddNewClient()
    {
        if (!_permissions.CanEdit(PermissionModule.ClientProfiles))
        {
            StatusMessage = "You don't have permission to add a client profile.";
            IsError = true;
            return;
        }

        var vm = new ViewModels.Auth.DatabaseSetupViewModel();
        var window = new Views.Auth.DatabaseSetupWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };

        // A cancelled or closed setup dialog changes nothing and shows no prompt.
        if (window.ShowDialog() != true)
        {
            return;
        }

        // Reloaded before prompting so the new profile shows in the list even if the user declines
        // the restart.
        LoadProfiles();
        // Falls back to the SQLite file name without extension, or the database name for other
        // providers, when no client name was entered, so the prompt always names something.
        PromptRestart(string.IsNullOrWhiteSpace(vm.ClientName)
            ? (vm.ResultProvider == DatabaseProvider.Sqlite ? System.IO.Path.GetFileNameWithoutExtension(vm.SqlitePath) : vm.DatabaseName)
            : vm.ClientName);
    }

    [RelayCommand]
    private void SwitchTo(ClientProfileRow row)
    {
        if (!_permissions.CanEdit(PermissionModule.ClientProfiles))
        {
            StatusMessage = "You don't have permission to switch client profiles.";
            IsError = true;
            return;
        }

        // Switching to the active profile would just restart against the same database, so it only
        // reports the current state.
        if (row.IsActive)
        {
            StatusMessage = $"Already connected to \"{row.Name}\".";
            IsError = false;
            return;
        }

        try
        {
            // Settings are saved before the last-used time is touched; if the save throws, the
            // restart prompt is skipped and the old connection stays in effect.
            DatabaseConnectionSettingsStore.Save(row.Profile.Connection);
            ClientProfileStore.TouchLastUsed(row.Profile.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not switch to \"{row.Name}\": {ex.Message}";
            IsError = true;
            return;
        }

        // The restart prompt only runs after both writes succeed, so a restart always picks up the
        // newly saved connection.
        PromptRestart(row.Name);
    }

    [RelayCommand]
    private void Remove(ClientProfileRow row)
    {
        if (!_permissions.CanEdit(PermissionModule.ClientProfiles))
        {
            StatusMessage = "You don't have permission to remove client profiles.";
            IsError = true;
            return;
        }

        // Removing the connected profile is refused so the list can't lose the entry the saved
        // settings point at.
        if (row.IsActive)
        {
            StatusMessage = "Can't remove the client you're currently connected to - switch to another one first.";
            IsError = true;
            return;
        }

        var result = AppDialog.Show(
            $"Remove \"{row.Name}\" from this list? This only forgets it here - the client's actual database is untouched.",
            "Remove Client",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ClientProfileStore.Remove(row.Profile.Id);
            // Reloads only after a successful remove, so a failure leaves the list as it was.
            LoadProfiles();
            StatusMessage = $"Removed \"{row.Name}\".";
            IsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not remove \"{row.Name}\": {ex.Message}";
            IsError = true;
        }
    }

    /// <summary>
    /// The app wires its whole database/DI plumbing up once at startup, so
    /// switching which client's database is being pointed at can really only
    /// be done by restarting the app against the new settings. Relaunch this
    /// app's own exe and shut this instance down, so the switch happens by
    /// itself instead of asking the user to close and reopen the app manually.
    /// </summary>
    private static void PromptRestart(string clientName)
    {
        var result = AppDialog.Show(
            $"Restart the app to switch to \"{clientName}\"? Any unsaved work will be lost.",
            "Switch Client",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        // Declining leaves the new settings saved; they take effect on the next manual start.
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            // MainModule can be null or unreadable, leaving no path to relaunch.
            if (string.IsNullOrEmpty(exePath))
            {
                AppDialog.Show(
                    "Could not determine the app's own executable path to restart automatically. Please close and reopen the app manually to finish switching clients.",
                    "Switch Client",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The new instance is started before this one shuts down, so if the launch throws, the
            // current window stays open and the user is told to reopen manually instead of being
            // left with no app running.
            System.Diagnostics.Process.Start(exePath);
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                $"Could not automatically restart the app: {ex.Message}\n\nPlease reopen it manually to finish switching clients.",
                "Switch Client",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        System.Windows.Application.Current.Shutdown();
    }
}
