/*
 * Shows the accounting periods of a chosen year and lets the user close or reopen one month at a
 * time. Every load, close and reopen passes through one single-slot semaphore, so they run one
 * after another in the order they wait. Close and reopen check permission and the period's current
 * state, ask for confirmation, call the API, then reload the list. Outcomes are shown through
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

public partial class PeriodClosingManagementViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;

    /// <summary>
    /// Count 1 lets only one operation run at a time; later callers wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<AccountingPeriodDto> Periods { get; } = new();

    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public PeriodClosingManagementViewModel(
        IAccountingApiClient api,
        UserSessionService session,
        PermissionContext permissions)
    {
        _api = api;
        _session = session;
        _permissions = permissions;
        // Setting the year here also reaches OnSelectedYearChanged, so construction queues a load
        // there as well as on the next line, and the gate runs them in turn.
        SelectedYear = DateTime.Today.Year;
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Release sits in finally, so a failed operation still frees the gate for the next one.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var periods = await _api.GetPeriodsAsync(SelectedYear);
            Periods.Clear();
            foreach (var p in periods) Periods.Add(p);
            // A nonempty result leaves StatusMessage untouched, so a message such as the one set
            // before a reload after closing stays visible.
            if (Periods.Count == 0)
                StatusMessage = $"No accounting periods found for {SelectedYear}.";
        }
        catch (Exception ex)
        {
            // Clearing on failure keeps rows from the previous year from showing under the new
            // one.
            Periods.Clear();
            StatusMessage = $"Failed to load periods: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    partial void OnSelectedYearChanged(int value) => _ = RunExclusiveAsync(LoadCoreAsync);

    [RelayCommand]
    private Task CloseAsync(AccountingPeriodDto period) => RunExclusiveAsync(() => CloseCoreAsync(period));

    /// <summary>
    /// This runs while holding the gate, so it reloads through LoadCoreAsync directly; going
    /// through the gated LoadAsync would wait on a semaphore that this operation itself still
    /// holds.
    /// </summary>
    private async Task CloseCoreAsync(AccountingPeriodDto period)
    {
        // Closing needs add permission on period closing, while reopening needs delete permission.
        if (!_permissions.CanAdd(PermissionModule.PeriodClosing))
        {
            StatusMessage = "You don't have permission to close accounting periods.";
            return;
        }
        if (period.IsClosed)
        {
            // The message names the month and four-digit year, formatted with the current culture.
            StatusMessage = $"{new DateTime(period.Year, period.Month, 1):MMMM yyyy} is already closed.";
            return;
        }

        var periodName = new DateTime(period.Year, period.Month, 1).ToString("MMMM yyyy");
        var confirm = AppDialog.Show(
            $"Close {periodName}? No new sale, purchase, expense, payroll, or manual journal entry will be allowed to post into this month anywhere in the app until it is reopened.",
            "Close Accounting Period", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await _api.ClosePeriodAsync(period.Year, period.Month, _session.UserId ?? 1);
            StatusMessage = $"{periodName} closed.";
            // Reloading shows the closed state from the server instead of editing the row in
            // place.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Close failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task ReopenAsync(AccountingPeriodDto period) => RunExclusiveAsync(() => ReopenCoreAsync(period));

    private async Task ReopenCoreAsync(AccountingPeriodDto period)
    {
        if (!_permissions.CanDelete(PermissionModule.PeriodClosing))
        {
            StatusMessage = "You don't have permission to reopen accounting periods.";
            return;
        }
        if (!period.IsClosed)
        {
            StatusMessage = $"{new DateTime(period.Year, period.Month, 1):MMMM yyyy} is already open.";
            return;
        }

        var periodName = new DateTime(period.Year, period.Month, 1).ToString("MMMM yyyy");
        var confirm = AppDialog.Show(
            $"Reopen {periodName}? Transactions will be allowed to post into this month again until it is closed once more.",
            "Reopen Accounting Period", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Reopen sends only year and month, with no user id.
            await _api.ReopenPeriodAsync(period.Year, period.Month);
            StatusMessage = $"{periodName} reopened.";
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Reopen failed: {ex.Message}";
        }
    }
}
