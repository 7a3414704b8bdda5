/*
 * Backs a technician screen that lists data groups from the reset client, lets the technician tick
 * groups to remove, and then runs the removal. The constructor starts a single load that splits
 * the groups into transaction and master-data lists. Each tick change calls back into
 * RecalculateAsync, which widens the choice with required groups, rebuilds the summary and asks
 * the reset client for a block reason. The reset command is enabled only when no recalculation is
 * pending, no block reason is set, something is ticked and DELETE is typed. A successful reset
 * clears the typed values, reports the backup file and shuts the application down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// One data group in the clean-up list. The technician ticks the
/// groups to remove.
/// </summary>
public partial class DataResetChoiceViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every IsChecked change so the owning view model can recalculate the choice.
    /// </summary>
    private readonly System.Action _changed;

    public DataResetChoiceViewModel(DataResetGroupDto group, System.Action changed)
    {
        Key = group.Key;
        Title = group.Title;
        Description = group.Description;
        RowCount = group.RowCount;
        IsMasterData = group.IsMasterData;
        _changed = changed;
    }

    public string Key { get; }
    public string Title { get; }
    public string Description { get; }
    public int RowCount { get; }
    public bool IsMasterData { get; }

    [ObservableProperty] private bool isChecked;
    /// <summary>
    /// Set by the owner for unticked groups that the current choice pulls in anyway; changing it
    /// does not invoke the callback.
    /// </summary>
    [ObservableProperty] private bool isRequired;

    partial void OnIsCheckedChanged(bool value) => _changed();
}

/// <summary>
/// The technician panel for removing job transactions without recreating the
/// database. Used to go back to a clean copy of the data.
/// </summary>
public partial class TechnicianToolsViewModel : ObservableObject
{
    private readonly IDataResetApiClient _reset;
    private readonly IBackupApiClient _backup;
    private readonly ILocalBackupSettingsService _backupSettings;
    private readonly UserSessionService _session;

    [ObservableProperty] private string? blockReason;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isError;

    public ObservableCollection<DataResetChoiceViewModel> Transactions { get; } = new();
    public ObservableCollection<DataResetChoiceViewModel> MasterData { get; } = new();

    /// <summary>
    /// The getter is private, so bindings can only write the value, and only ResetAsync reads it.
    /// </summary>
    public string Password { private get; set; } = string.Empty;

    public TechnicianToolsViewModel(
        IDataResetApiClient reset,
        IBackupApiClient backup,
        ILocalBackupSettingsService backupSettings,
        UserSessionService session)
    {
        _reset = reset;
        _backup = backup;
        _backupSettings = backupSettings;
        _session = session;
        // Loading is not awaited here; LoadAsync catches its own errors and reports them through
        // the status message.
        _ = LoadAsync();
    }

    /// <summary>
    /// A lazy view over both lists that is re-enumerated on each use, so it reflects the current
    /// ticks.
    /// </summary>
    private System.Collections.Generic.IEnumerable<DataResetChoiceViewModel> All =>
        Transactions.Concat(MasterData);

    public bool IsTechnician => _session.IsTechnician;

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var groups = await _reset.GetGroupsAsync();
            // Both lists are cleared first so a repeated load does not duplicate groups.
            Transactions.Clear();
            MasterData.Clear();
            foreach (var group in groups)
            {
                (group.IsMasterData ? MasterData : Transactions)
                    .Add(new DataResetChoiceViewModel(group, () => _ = RecalculateAsync()));
            }

            // Constructing the choices never sets IsChecked, so no callback has fired yet and the
            // first recalculation must be started here.
            await RecalculateAsync();
        }
        catch (Exception ex)
        {
            Show("Could not read the data: " + ex.Message, error: true);
        }
    }

    private bool _updating;
    /// <summary>
    /// Numbers each RecalculateAsync run so that only the latest run may publish its results;
    /// _checking keeps the reset command disabled while a run is pending.
    /// </summary>
    private int _recalcVersion;
    private bool _checking;

    /// <summary>Recomputes the required groups, the summary and the block reason.</summary>
    private async System.Threading.Tasks.Task RecalculateAsync()
    {
        // Guards against re-entry: each IsChecked change calls back into this method, and the
        // Choose helpers change many flags at once. A call that arrives while _updating is set is
        // dropped; a call that starts while an earlier one awaits the server supersedes it.
        if (_updating)
        {
            return;
        }

        // Example: run 1 takes version 1 and awaits the block reason, then run 2 takes version 2;
        // when run 1 resumes, its reason is discarded and _checking stays true until run 2
        // finishes.
        var version = ++_recalcVersion;
        _checking = true;
        ResetCommand.NotifyCanExecuteChanged();
        try
        {
            var chosen = All.Where(c => c.IsChecked).Select(c => c.Key).ToList();
            var keys = _reset.WithRequiredGroups(chosen);

            foreach (var group in All)
            {
                // A ticked group is never marked required, so a group counts as either chosen or
                // pulled in, never both.
                group.IsRequired = !group.IsChecked && keys.Contains(group.Key);
            }

            var removing = All.Where(c => keys.Contains(c.Key)).ToList();
            // Example: if keys cover groups with 10, 5 and 3 rows, the summary reads "18 records
            // will be removed: " followed by the three translated titles.
            Summary = removing.Count == 0
                ? "Nothing is chosen yet."
                : $"{removing.Sum(c => c.RowCount)} records will be removed: " +
                  string.Join(", ", removing.Select(c => MessageTranslator.Translate(c.Title))) + ".";

            // With nothing selected the server is not asked, and the block reason is cleared.
            var reason = keys.Count == 0
                ? null
                : await _reset.GetBlockReasonAsync(keys);
            if (version == _recalcVersion)
            {
                BlockReason = reason;
            }
        }
        catch (Exception ex)
        {
            if (version == _recalcVersion)
            {
                Show(ex.Message, error: true);
            }
        }
        finally
        {
            // Only the latest run releases the busy flag, but every run re-evaluates the command.
            if (version == _recalcVersion)
            {
                _checking = false;
            }
            ResetCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand] private System.Threading.Tasks.Task ChooseTrainingCleanup() =>
        Choose(c => !c.IsMasterData);
    [RelayCommand] private System.Threading.Tasks.Task ChooseEverything() => Choose(_ => true);
    [RelayCommand] private System.Threading.Tasks.Task ChooseNothing() => Choose(_ => false);

    private async System.Threading.Tasks.Task Choose(System.Func<DataResetChoiceViewModel, bool> pick)
    {
        // While the flag is set, each IsChecked change drops its recalculation, so the whole batch
        // is recalculated only once, after the loop.
        _updating = true;
        foreach (var group in All)
        {
            group.IsChecked = pick(group);
        }

        _updating = false;
        await RecalculateAsync();
    }

    /// <summary>
    /// The confirmation text is trimmed and compared case-insensitively, so " delete " also passes.
    /// </summary>
    private bool CanReset() => !IsBusy && !_checking && BlockReason is null &&
        All.Any(c => c.IsChecked) &&
        string.Equals(ConfirmText.Trim(), "DELETE", StringComparison.OrdinalIgnoreCase);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private string confirmText = string.Empty;

    [ObservableProperty] private string summary = string.Empty;

    [RelayCommand(CanExecute = nameof(CanReset))]
    private async System.Threading.Tasks.Task ResetAsync()
    {
        // Rechecked here because the command can also be run from outside the bound button.
        if (!_session.IsTechnician || _session.UserId is not int userId)
        {
            Show("Only the technician account can remove data.", error: true);
            return;
        }
        if (string.IsNullOrEmpty(Password))
        {
            Show("Enter your password to confirm.", error: true);
            return;
        }

        // Only the ticked keys are sent to the reset, while the dialog also lists the groups
        // marked as required.
        var chosen = All.Where(c => c.IsChecked).Select(c => c.Key).ToList();
        var removing = All.Where(c => c.IsChecked || c.IsRequired)
            .Select(c => MessageTranslator.Translate(c.Title)).ToList();

        // The dialog defaults to No, so pressing Enter cancels the removal.
        if (AppDialog.Show("These will be removed for good:\n\n- " + string.Join("\n- ", removing) +
                "\n\nA full backup of the database is taken first. The program closes afterwards; " +
                "open it again to continue.\n\nRemove them now?", "Technician",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The last folder used for a local backup takes precedence over the client's default
            // folder.
            var folder = _backupSettings.GetLastFolder() ?? _backup.GetDefaultBackupFolder();
            var result = await _reset.ResetAsync(chosen, userId, Password, folder);

            // Nothing remembered afterwards.
            Password = string.Empty;
            ConfirmText = string.Empty;

            AppDialog.Show(
                $"Done: {result.RowsDeleted} records removed.\n\n" +
                $"The backup taken first is:\n{result.BackupFile}\n\n" +
                "The program will now close. Open it again to start with the clean data.",
                "Technician", MessageBoxButton.OK, MessageBoxImage.Information);

            // The application closes only after the success dialog has been dismissed.
            System.Windows.Application.Current?.Shutdown();
        }
        catch (UnauthorizedAccessException)
        {
            // On this path and on the generic error path, Password is not cleared, so the
            // technician can retry.
            Show("The password is not right. Nothing was removed.", error: true);
        }
        catch (Exception ex)
        {
            Show("Nothing was removed: " + ex.Message, error: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Show(string message, bool error)
    {
        // One status line serves both errors and other messages, and IsError tells the view which
        // kind it is.
        StatusMessage = message;
        IsError = error;
    }
}
