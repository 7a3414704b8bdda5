using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// The "Submission queue" screen: every e-invoice document the ZATCA reporter has not accepted yet -
/// the one place the manager goes when something did not reach ZATCA.
///
/// Simplified invoices must be reported within 24 hours of the sale, so this screen marks the ones past that
/// rule **Overdue**, and lets the manager submit just the selected ones, everything pending, or one at a time.
/// </summary>
public partial class ZatcaSubmissionQueueViewModel : ObservableObject
{
    /// <summary>The filter chips.</summary>
    public IReadOnlyList<ZatcaQueueFilter> Filters { get; } =
    [
        new("All", "All"),
        new("Waiting", "Waiting to send"),
        new("Overdue", "Overdue (24 h+)"),
        new("Failed", "Failed / rejected"),
        new("NotIssued", "Never issued"),
    ];

    public ObservableCollection<ZatcaQueueRow> Rows { get; } = [];

    /// <summary>The outcome of the last submit action - shown until the next one.</summary>
    public ObservableCollection<ZatcaBatchItemResultDto> LastResults { get; } = [];

    private List<ZatcaQueueRow> _all = [];

    /// <summary>
    /// Every command here runs one at a time, so they are one queue,
    /// not a race.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    private readonly IZatcaApiClient _zatcaApi;
    private readonly PermissionContext _permissions;

    public ZatcaSubmissionQueueViewModel(IZatcaApiClient zatcaApi, PermissionContext permissions)
    {
        _zatcaApi = zatcaApi;
        _permissions = permissions;
        _selectedFilter = Filters[0];
        // The first load goes through the same gate as the commands, so a command clicked before
        // it finishes waits for it instead of running alongside it.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The gate admits one operation at a time. SubmitCoreAsync calls LoadCoreAsync directly
        // rather than LoadAsync, because it already holds the gate and waiting on it again would
        // never return.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    // -- State ------------------------------------------------------------

    [ObservableProperty] private ZatcaQueueFilter _selectedFilter;
    [ObservableProperty] private string _statusMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isManualMode;
    [ObservableProperty] private string _modeText = "";
    [ObservableProperty] private string _countsText = "";
    [ObservableProperty] private int _overdueCount;
    [ObservableProperty] private string _selectionText = "Nothing selected";
    [ObservableProperty] private bool _hasResults;

    [RelayCommand]
    private void SelectFilter(ZatcaQueueFilter filter) => SelectedFilter = filter;

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            // The submission mode (Automatic / Manual) sets the bar: in Manual nothing is sent on its
            // own - the user submits here, and the 24-hour rule is their responsibility.
            try
            {
                var settings = await _zatcaApi.GetSettingsAsync();
                IsManualMode = settings?.SubmissionMode == "Manual";
                ModeText = IsManualMode
                    ? "Manual submission: invoices are signed at the till and wait here until you submit them. " +
                      "Report every simplified invoice within 24 hours of the sale."
                    : "Automatic submission: invoices are sent right after each sale. Whatever is listed here " +
                      "could not be sent (no internet) or needs attention.";
            }
            catch { ModeText = ""; }

            var pending = await _zatcaApi.GetPendingAndFailedAsync();

            // Keep what the user ticked across a refresh, for rows that are still here.
            var previouslySelected = _all.Where(r => r.IsSelected)
                .Select(r => (r.Item.Kind, r.Item.SourceId)).ToHashSet();

            // A row is ticked again only if the same (Kind, SourceId) was ticked before the
            // refresh and it can still be submitted, so a document that was accepted or became
            // unsubmittable comes back unticked.
            _all = pending
                .Select(i => new ZatcaQueueRow(i)
                {
                    IsSelected = previouslySelected.Contains((i.Kind, i.SourceId)) && i.CanSubmit,
                })
                .ToList();

            foreach (var row in _all)
                row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ZatcaQueueRow.IsSelected)) UpdateSelection(); };

            OverdueCount = _all.Count(r => r.Item.IsOverdue);
            var actionable = _all.Count(r => r.Item.CanSubmit);

            CountsText = actionable == 0
                ? "Nothing pending - every document has been accepted by ZATCA."
                : $"{actionable} document(s) not yet accepted by ZATCA" +
                  (OverdueCount > 0 ? $" - {OverdueCount} OVERDUE (past 24 hours)" : "");

            ApplyFilter();
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the ZATCA submission queue: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Shows the rows that match the currently selected filter.</summary>
    private void ApplyFilter()
    {
        var key = SelectedFilter?.Key ?? "All";
        // A row in the "Retry" stage shows under both Waiting and Failed. An unknown key shows
        // every row.
        IEnumerable<ZatcaQueueRow> shown = _all.Where(r => key switch
        {
            "Waiting" => r.Item.Stage is "Waiting" or "Retry",
            "Overdue" => r.Item.IsOverdue,
            "Failed" => r.Item.Stage is "Rejected" or "Retry",
            "NotIssued" => r.Item.Stage == "NotIssued",
            _ => true, // "All"
        });

        Rows.Clear();
        foreach (var row in shown) Rows.Add(row);
        UpdateSelection();
    }

    /// <summary>Recounts the selection and syncs the header checkbox (without re-firing it).</summary>
    private void UpdateSelection()
    {
        var selected = _all.Where(r => r.IsSelected).ToList();
        SelectionText = selected.Count == 0
            ? "Nothing selected"
            : $"{selected.Count} selected - {Converters.CurrencyDisplay.Symbol} {selected.Sum(r => r.Item.Amount):N2}";

        // The header checkbox follows only the rows visible under the current filter, but
        // SelectionText counts ticks across every loaded row, including hidden ones. With no
        // submittable rows visible it shows false.
        var actionable = Rows.Where(r => r.Item.CanSubmit).ToList();
        // While this flag is set, OnAllSelectedChanged returns at once; without it, writing
        // AllSelected here would tick or untick every visible row and undo a mixed selection.
        _syncingAll = true;
        AllSelected = actionable.Count == 0 ? false
            : actionable.All(r => !r.IsSelected) ? false
            : actionable.All(r => r.IsSelected) ? true
            : null;
        _syncingAll = false;

        SubmitSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This is re-evaluated only when UpdateSelection or a submit calls NotifyCanExecuteChanged.
    /// Rows ticked here may still be dropped at submit time if they can no longer be submitted.
    /// </summary>
    private bool CanSubmitSelected() => !IsBusy && _all.Any(r => r.IsSelected);

    [RelayCommand(CanExecute = nameof(CanSubmitSelected))]
    private Task SubmitSelectedAsync() =>
        RunExclusiveAsync(() => SubmitCoreAsync([.. _all.Where(r => r.IsSelected && r.Item.CanSubmit)]));

    [RelayCommand]
    private Task SubmitAllAsync() =>
        RunExclusiveAsync(() => SubmitCoreAsync([.. _all.Where(r => r.Item.CanSubmit)]));

    [RelayCommand]
    private Task RetryAsync(ZatcaQueueRow row) =>
        RunExclusiveAsync(() => SubmitCoreAsync([row]));

    private async Task SubmitCoreAsync(List<ZatcaQueueRow> rows)
    {
        // The permission is checked before the empty-list check and the confirmation prompt, so a
        // user without rights never sees either.
        if (!_permissions.CanEdit(PermissionModule.Zatca))
        {
            StatusMessage = "You don't have permission to submit documents to ZATCA.";
            return;
        }

        if (rows.Count == 0)
        {
            StatusMessage = "Nothing to submit.";
            return;
        }

        // Rejected and never-issued documents get extra warnings in the prompt, because submitting
        // them re-issues or signs them now.
        var rejected = rows.Count(r => r.Item.Stage == "Rejected");
        var neverIssued = rows.Count(r => r.Item.Stage == "NotIssued");
        var msg = $"Submit {rows.Count} document(s) to ZATCA now?\n\n" +
                  "They are sent oldest first, in the order ZATCA expects. " +
                  "A credit note's original invoice is added automatically if it has not been sent yet.";
        if (rejected > 0)
            msg += $"\n\n{rejected} were rejected by ZATCA before - each is re-issued as a corrected document " +
                   "(correct the customer or item data first if that caused the rejection).";
        if (neverIssued > 0)
            msg += $"\n\n{neverIssued} were never issued to ZATCA - they are signed and reported now. " +
                   "Their printed receipts did not carry the ZATCA QR; reprint them from Sales History if the customer needs it.";

        // Anything other than Yes cancels the submit, and nothing is sent.
        if (AppDialog.Show(msg, "Submit to ZATCA", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        IsBusy = true;
        StatusMessage = $"Submitting {rows.Count} document(s) to ZATCA - please wait...";
        try
        {
            var result = await _zatcaApi.SubmitBatchAsync(
                rows.Select(r => new ZatcaQueueKeyDto(r.Item.Kind, r.Item.SourceId)).ToList());

            // Results are replaced, not appended, so only the outcome of the latest submit is
            // shown.
            LastResults.Clear();
            foreach (var r in result.Items) LastResults.Add(r);
            HasResults = LastResults.Count > 0;

            // Ticks are cleared before reloading, so the reload's carry-over restores none of
            // them.
            foreach (var row in _all) row.IsSelected = false;
            await LoadCoreAsync();

            StatusMessage = result.StoppedOffline
                ? $"{result.Accepted} accepted. ZATCA could not be reached, so the batch stopped - nothing was " +
                  "lost; submit the rest again when the internet is back."
                : result.NotAccepted == 0
                    ? $"All {result.Accepted} document(s) accepted by ZATCA."
                    : $"{result.Accepted} accepted, {result.NotAccepted} not accepted - see the results below " +
                      "and each row's error.";
        }
        catch (Exception ex)
        {
            // Reloading after a failure shows which documents went through before the error. It
            // runs before the failure is shown, because it clears the status message.
            await LoadCoreAsync();
            StatusMessage = "Submission failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            SubmitSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    // -- Derived state ----------------------------------------------------

    /// <summary>Header checkbox: true = all selected, false = none, null = mixed.</summary>
    [ObservableProperty]
    private bool? _allSelected = false;

    /// <summary>Guards the recursion between the header checkbox and the rows.</summary>
    private bool _syncingAll;

    partial void OnSelectedFilterChanged(ZatcaQueueFilter value) => ApplyFilter();

    partial void OnAllSelectedChanged(bool? value)
    {
        // Null is the mixed state and is only ever set by UpdateSelection, so it does not change
        // any row.
        if (_syncingAll || value is null) return;
        // Only visible, submittable rows change; rows hidden by the filter keep their ticks.
        foreach (var row in Rows.Where(r => r.Item.CanSubmit)) row.IsSelected = value.Value;
        UpdateSelection();
    }
}
