/*
 * Loads per-product fuel sales lines for a date range from the fuel station API into Lines and
 * exposes their summed liters and sale value. The constructor defaults the range to the last seven
 * days and starts a load at once. LoadAsync, also bound as a command, first checks the Reports
 * view permission and the date order, then replaces Lines and announces both totals.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fuel sales report: per-product totals (liters sold, sale value) for a date range.
/// </summary>
public partial class FuelSalesReportViewModel : ObservableObject
{
    private readonly IFuelStationApiClient _fuelApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty]
    private DateTime fromDate;

    [ObservableProperty]
    private DateTime toDate;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? statusMessage;

    public ObservableCollection<FuelSalesReportLineDto> Lines { get; } = new();

    public FuelSalesReportViewModel(IFuelStationApiClient fuelApi, PermissionContext permissions)
    {
        _fuelApi = fuelApi;
        _permissions = permissions;

        FromDate = DateTime.Today.AddDays(-7);
        ToDate = DateTime.Today;
        // The load is started without awaiting, so LoadInitialAsync catches any failure and shows
        // it in StatusMessage instead.
        _ = LoadInitialAsync();
    }

    private async Task LoadInitialAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load report: {ex.Message}";
        }
    }

    /// <summary>
    /// Recomputed on every read; Lines changes do not notify it, so LoadAsync raises its change
    /// after each refill.
    /// </summary>
    public decimal TotalLitersSold => Lines.Sum(l => l.TotalLitersSold);

    public decimal TotalSaleAmount => Lines.Sum(l => l.TotalSaleAmount);

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            // Clearing stops lines from the previous range showing next to the message; both
            // totals then read zero.
            Lines.Clear();
            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
            return;
        }

        StatusMessage = null;
        IsBusy = true;

        try
        {
            var result = await _fuelApi.GetFuelSalesReportAsync(FromDate, ToDate);
            // Lines is cleared only after the call returns, so a failed request keeps the previous
            // lines.
            Lines.Clear();
            foreach (var line in result)
            {
                Lines.Add(line);
            }
            OnPropertyChanged(nameof(TotalLitersSold));
            OnPropertyChanged(nameof(TotalSaleAmount));
        }
        finally
        {
            // Runs even when the API call throws, so the busy flag never stays set.
            IsBusy = false;
        }
    }
}
