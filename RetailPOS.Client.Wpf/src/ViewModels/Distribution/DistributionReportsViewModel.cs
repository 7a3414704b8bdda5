/*
 * Loads three read-only distribution reports (route sales, order-booker performance and outlet
 * sales) for one date range into bound collections. The constructor sets the range to the last
 * month and starts a load. Each reload first checks view permission, then checks that the range is
 * in order, and only then fetches the three reports in turn.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Distribution;

/// <summary>
/// Backs the Distribution Reports screen - a single view with three stacked
/// sections covering the read-only distribution reporting: route-wise sales,
/// order-booker performance, and outlet-wise sales, for a date range.
/// </summary>
public partial class DistributionReportsViewModel : ObservableObject
{
    private readonly IDistributionApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<RouteSalesReportLineDto> RouteSales { get; } = new();
    public ObservableCollection<OrderBookerPerformanceLineDto> BookerPerformance { get; } = new();
    public ObservableCollection<OutletSalesReportLineDto> OutletSales { get; } = new();

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public DistributionReportsViewModel(IDistributionApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;

        // Default range runs from the same day one month back up to today, so the first load
        // covers about a month.
        FromDate = DateTime.Today.AddMonths(-1);
        ToDate = DateTime.Today;

        // Starts the load without awaiting it, so the constructor returns before any rows arrive.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Returns before touching the collections, so any rows already loaded stay on screen.
        if (!_permissions.CanView(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }
        // Equal dates pass this check. A reversed range empties all three grids so that rows from
        // the previous range don't show beside the warning.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            RouteSales.Clear();
            BookerPerformance.Clear();
            OutletSales.Clear();
            return;
        }
        StatusMessage = null;

        IsBusy = true;
        try
        {
            // The calls run one after another, and each list is replaced only after its own call
            // returns. If a later call throws, the earlier lists already hold the new range and
            // the later ones keep their old rows, while finally still clears IsBusy.
            var route = await _api.GetRouteSalesReportAsync(FromDate, ToDate);
            RouteSales.Clear();
            foreach (var line in route) RouteSales.Add(line);

            var booker = await _api.GetOrderBookerPerformanceReportAsync(FromDate, ToDate);
            BookerPerformance.Clear();
            foreach (var line in booker) BookerPerformance.Add(line);

            var outlet = await _api.GetOutletSalesReportAsync(FromDate, ToDate);
            OutletSales.Clear();
            foreach (var line in outlet) OutletSales.Add(line);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
