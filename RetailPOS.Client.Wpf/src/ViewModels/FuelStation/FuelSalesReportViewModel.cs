/*
 * Loads a fuel sales report for a date range through the fuel station API client and exposes the
 * rows and their summed liters and amounts for binding. The constructor sets the range to the last
 * seven days and starts a first load without awaiting it. LoadAsync, also run through the
 * generated LoadCommand, checks view permission and date order before fetching. The totals are
 * computed on each read, so every change to Lines must be followed by change notifications for
 * both.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class FuelSalesReportViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private System.DateTime fromDate;
    [ObservableProperty] private System.DateTime toDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public ObservableCollection<FuelSalesReportLineDto> Lines { get; } = new();

    public decimal TotalLitersSold
        => System.Linq.Enumerable.Sum(Lines, l => l.TotalLitersSold);

    public decimal TotalSaleAmount
        => System.Linq.Enumerable.Sum(Lines, l => l.TotalSaleAmount);

    public FuelSalesReportViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;

        FromDate = System.DateTime.Today.AddDays(-7);
        ToDate = System.DateTime.Today;

        // The task is discarded, so the constructor returns before the report arrives;
        // LoadInitialAsync turns any failure into StatusMessage rather than letting it go
        // unobserved.
        _ = LoadInitialAsync();
    }

    private async Task LoadInitialAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (System.Exception ex)
        {
            StatusMessage = $"Failed to load report: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.FuelSalesReport))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        // For example, From on the 10th and To on the 3rd clears the rows, so both totals read 0
        // and no request is sent.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Lines.Clear();
            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            var rows = await _fuelApi.GetFuelSalesReportAsync(FromDate, ToDate);
            Lines.Clear();
            foreach (var r in rows) Lines.Add(r);
            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
        }
        finally
        {
            // IsBusy resets even when the API call throws, though that exception still propagates
            // to the caller.
            IsBusy = false;
        }
    }
}
