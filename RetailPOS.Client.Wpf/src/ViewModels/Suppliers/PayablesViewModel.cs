/*
 * Builds a supplier payables dashboard: it fetches suppliers, keeps those with a positive balance
 * sorted highest first, totals them and counts those over their credit limit. The constructor's
 * initial load and the Load command both run through RunExclusiveAsync, so loads happen one at a
 * time. Failures are reported through StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Suppliers;

public partial class PayablesViewModel : ObservableObject
{
    private readonly ISupplierApiClient _api;

    public ObservableCollection<SupplierListItemDto> Payables { get; } = [];

    [ObservableProperty]
    private decimal totalPayable;

    [ObservableProperty]
    private int overLimitCount;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? statusMessage;

    // Serializes every operation that mutates this dashboard's shared state (Payables,
    // TotalPayable, OverLimitCount, IsBusy, StatusMessage), so the constructor's initial
    // load and a Refresh never run at the same time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PayablesViewModel(ISupplierApiClient api)
    {
        _api = api;
        // The constructor does not wait for this task; LoadCoreAsync catches its own errors.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _gate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Releasing in finally means a failed load never blocks later refreshes.
            _gate.Release();
        }
    }

    /// <summary>
    /// The toolkit generates a LoadCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var suppliers = await _api.SearchAsync();
            var owing = suppliers.Where(s => s.CurrentBalance > 0m)
                .OrderByDescending(s => s.CurrentBalance)
                .ToList();

            Payables.Clear();
            foreach (var supplier in owing)
            {
                Payables.Add(supplier);
            }

            TotalPayable = owing.Sum(s => s.CurrentBalance);
            // A zero credit limit means no limit: balance 600 with limit 500 counts, while any
            // balance with limit 0 never does.
            OverLimitCount = owing.Count(s => s.CreditLimit > 0m && s.CurrentBalance > s.CreditLimit);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            // On failure, the earlier list and totals stay as they were.
            StatusMessage = $"Could not load payables: {ex.Message} - press Refresh to try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
