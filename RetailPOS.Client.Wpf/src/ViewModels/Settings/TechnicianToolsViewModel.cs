using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>The technician's data tools: removing chosen groups of records.</summary>
/// <remarks>
/// The groups are read from the server and split into transactions and master data.
/// Groups that a ticked group needs are marked as required and removed with it.
/// </remarks>
public partial class TechnicianToolsViewModel : ObservableObject
{
    private readonly IDataResetApiClient _reset;
    private readonly IBackupApiClient _backup;
    private readonly ILocalBackupSettingsService _backupSettings;
    private readonly UserSessionService _session;

    public ObservableCollection<DataResetChoiceViewModel> Transactions { get; } = [];
    public ObservableCollection<DataResetChoiceViewModel> MasterData { get; } = [];

    /// <summary>The boxes together, grouped by area.</summary>
    private ICollectionView? _transactionsByArea;
    /// <summary>
    /// Built once, over the live collection, so the clearing and refilling in LoadAsync shows up
    /// without replacing the view.
    /// </summary>
    public ICollectionView TransactionsByArea =>
        _transactionsByArea ??= ByArea(Transactions);

    private ICollectionView? _masterByArea;
    public ICollectionView MasterDataByArea =>
        _masterByArea ??= ByArea(MasterData);

    private static ICollectionView ByArea(ObservableCollection<DataResetChoiceViewModel> source)
    {
        var view = new ListCollectionView(source);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DataResetChoiceViewModel.Area)));
        return view;
    }

    /// <summary>
    /// Ticks, or unticks, the whole group under one area heading.
    /// </summary>
    /// <remarks>
    /// The tick goes on unless every box in the group is already on, in which case it comes
    /// off. What depends on it is worked out afterwards, as with a single box.
    /// </remarks>
    [RelayCommand]
    private Task ToggleArea(string area)
    {
        // Example: with two of three boxes ticked, all three get ticked; with all three ticked,
        // all three come off. Boxes in other areas keep their state.
        var inArea = All.Where(c => c.Area == area).ToList();
        var tick = inArea.Any(c => !c.IsChecked);
        return Choose(c => c.Area == area ? tick : c.IsChecked);
    }

    /// <summary>Whether the current user is the technician.</summary>
    public bool IsTechnician => _session.IsTechnician;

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
        // Not awaited. LoadAsync catches its own errors and shows them in the status line.
        _ = LoadAsync();
    }

    private IEnumerable<DataResetChoiceViewModel> All => Transactions.Concat(MasterData);

    private async Task LoadAsync()
    {
        try
        {
            var groups = await _reset.GetGroupsAsync();
            Transactions.Clear();
            MasterData.Clear();
            // Areas keep the order in which the server first lists them. OrderBy is stable, so
            // groups within an area keep the server's order.
            var areas = groups.Select(g => g.Area).Distinct().ToList();
            foreach (var g in groups.OrderBy(g => areas.IndexOf(g.Area)))
            {
                (g.IsMasterData ? MasterData : Transactions)
                    .Add(new DataResetChoiceViewModel(g, () => _ = RecalculateAsync()));
            }

            await RecalculateAsync();
        }
        catch (Exception ex)
        {
            Show("Could not read the data: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Works out which groups go with the ticked ones, marks them, and updates the summary
    /// and the reason the server gives for refusing, if any.
    /// </summary>
    private async Task RecalculateAsync()
    {
        // Returns at once while Choose is setting boxes; Choose recalculates once afterwards. A
        // change made while another recalculation waits for the server is recalculated after it.
        if (_choosing) return;
        if (_updating)
        {
            _again = true;
            return;
        }
        _updating = true;
        try
        {
            var chosen = All.Where(c => c.IsChecked).Select(c => c.Key).ToList();
            var resolved = _reset.WithRequiredGroups(chosen);
            foreach (var c in All)
            {
                // A ticked box is never marked as required. Only groups pulled in by other groups
                // are.
                c.IsRequired = !c.IsChecked && resolved.Contains(c.Key);
            }

            // Counts ticked and required groups together. Example: Sales with 120 rows, which
            // needs Payments with 30, gives "150 records will be removed".
            var left = All.Where(c => resolved.Contains(c.Key)).ToList();
            Summary = left.Count == 0
                ? "Nothing is chosen yet."
                : $"{left.Sum(c => c.RowCount)} records will be removed: "
                  + string.Join(", ", left.Select(c => MessageTranslator.Translate(c.Title))) + ".";

            // With nothing to remove, the server is not asked and nothing blocks.
            BlockReason = resolved.Count == 0
                ? null
                : await _reset.GetBlockReasonAsync(resolved);
        }
        catch (Exception ex)
        {
            Show(ex.Message, error: true);
        }
        finally
        {
            _updating = false;
            // Runs even after an error, so the Reset button reflects the new BlockReason and
            // ticks.
            ResetCommand.NotifyCanExecuteChanged();
            if (_again)
            {
                _again = false;
                _ = RecalculateAsync();
            }
        }
    }

    private bool _updating;
    private bool _choosing;
    private bool _again;

    /// <summary>Ticks every group except master data.</summary>
    [RelayCommand]
    private Task ChooseTrainingCleanup() => Choose(c => !c.IsMasterData);

    /// <summary>Ticks every group.</summary>
    [RelayCommand]
    private Task ChooseEverything() => Choose(_ => true);

    [RelayCommand]
    private Task ChooseNothing() => Choose(_ => false);

    private async Task Choose(Func<DataResetChoiceViewModel, bool> pick)
    {
        // Holds off the per-box recalculation, so a bulk choice makes one server round instead of
        // one per box.
        _choosing = true;
        foreach (var c in All)
        {
            c.IsChecked = pick(c);
        }

        _choosing = false;
        await RecalculateAsync();
    }

    /// <summary>
    /// Removing needs something ticked, no refusal from the server and DELETE typed to confirm.
    /// </summary>
    private bool CanReset() =>
        !IsBusy &&
        BlockReason == null &&
        All.Any(c => c.IsChecked) &&
        string.Equals(ConfirmText.Trim(), "DELETE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the technician and the password, asks for confirmation, then removes the
    /// ticked groups and closes the program.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReset))]
    private async Task ResetAsync()
    {
        if (!_session.IsTechnician)
        {
            Show("Only the technician account can remove data.", error: true);
            return;
        }

        if (_session.UserId is not { } technician)
        {
            Show("Only the technician account can remove data.", error: true);
            return;
        }

        // Password raises no change notification, so an empty one does not disable the button. It
        // is caught here instead.
        if (string.IsNullOrEmpty(Password))
        {
            Show("Enter your password to confirm.", error: true);
            return;
        }

        // Only the ticked keys are sent. The dialog also names the required groups, so everything
        // that goes is listed.
        var chosen = All.Where(c => c.IsChecked).Select(c => c.Key).ToList();
        var names = All.Where(c => c.IsChecked || c.IsRequired)
            .Select(c => MessageTranslator.Translate(c.Title)).ToList();
        if (AppDialog.Show(
                "These will be removed for good:\n\n- " + string.Join("\n- ", names) + "\n\n"
                + "A full backup of the database is taken first. The program closes afterwards; "
                + "open it again to continue.\n\nRemove them now?",
                "Technician",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The folder last used for backups comes first; the default is used only when none is
            // recorded.
            var folder = _backupSettings.GetLastFolder() ?? _backup.GetDefaultBackupFolder();
            var result = await _reset.ResetAsync(chosen, technician, Password, folder);
            // Cleared only after success. After a failure both stay filled for another try.
            Password = string.Empty;
            ConfirmText = string.Empty;

            AppDialog.Show(
                $"Done: {result.RowsDeleted} records removed.\n\n"
                + $"The backup taken first is:\n{result.BackupFile}\n\n"
                + "The program will now close. Open it again to start with the clean data.",
                "Technician",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // Application.Current can be null, and then nothing closes.
            System.Windows.Application.Current?.Shutdown();
        }
        catch (UnauthorizedAccessException)
        {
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
        StatusMessage = message;
        IsError = error;
    }

    /// <summary>
    /// Typing the confirmation re-checks CanReset.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private string confirmText = string.Empty;

    [ObservableProperty] private string summary = string.Empty;

    /// <summary>Why the server will not remove the chosen records, or null if it will.</summary>
    [ObservableProperty] private string? blockReason;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isError;

    /// <summary>The technician's password. Typed into this screen and never stored.</summary>
    public string Password { private get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private bool isBusy;
}
