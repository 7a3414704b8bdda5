/*
 * Fetches shift history for a date range from the shift API into an observable list that the view
 * binds to. The constructor defaults the range to the last 30 days and starts a first load. Both
 * that load and LoadCommand pass through a one-permit semaphore, so loads never overlap.
 * LoadCoreAsync checks view permission and date order before calling the API, and it reports
 * problems through StatusMessage. The header text is raised again whenever the list or the UI
 * language changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using System.Threading;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>Loads a date range of closed shifts. Read-only.</summary>
public partial class ShiftHistoryViewModel : ObservableObject
{
	// Single-flight gate — every load goes through RunExclusiveAsync, one at a time.
	private readonly SemaphoreSlim _dbGate = new(1, 1);
    private readonly IShiftApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    /// <summary>Page language recompose — section + card header counts.</summary>
    public string HistoryHeaderText => string.Format(_loc["ShiftHistory.HistoryCount"], Shifts.Count);

    public ObservableCollection<ShiftHistoryItemDto> Shifts { get; } = new();

	[ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ShiftHistoryViewModel(
        IShiftApiClient api, PermissionContext permissions, LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
		_loc = loc;
        // Default to the last 30 days but the cashier can widen or shift the range.
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // The header shows Shifts.Count, so every add or clear must refresh it.
        Shifts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HistoryHeaderText));
        WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(HistoryHeaderText)));
		// This first load is not awaited, but it holds the gate, so a LoadCommand issued meanwhile
		// waits for it to finish.
		_ = RunExclusiveAsync(LoadCoreAsync);
    }

	/// <summary>Single-flight wrapper: every VM-level DB operation runs here.</summary>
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
        // A denied permission leaves any rows already listed in place, while the date check below
        // clears them.
        if (!_permissions.CanView(PermissionModule.ShiftHistory))
        {
            StatusMessage = "You don't have permission to view shift history.";
            return;
        }

        // Equal dates pass, so a single-day range still loads.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Shifts.Clear();
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            var result = await _api.GetShiftHistoryAsync(FromDate, ToDate);
            // The list is cleared only after the call returns, so a failed call leaves the
            // previous rows showing.
            Shifts.Clear();
            foreach (var shift in result)
            {
                Shifts.Add(shift);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load shift history: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
