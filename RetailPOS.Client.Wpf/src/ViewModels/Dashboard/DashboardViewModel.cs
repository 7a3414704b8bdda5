/*
 * Loads dashboard figures when the view model is created. LoadAsync runs in sequence: today's
 * sales, a seven-day report that feeds the trend and top-product charts, the low-stock count, and
 * tank alerts in petrol pump mode. Results go into observable properties and collections, with
 * chart bars scaled against the largest value. IsBusy and ErrorMessage bracket each load.
 * Quick-access tiles and opening them are delegated to QuickAccessService.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.ViewModels.Dashboard;

/// <summary>
/// One row of the top-products chart; LoadAsync sets BarWidth between 4 and 200.
/// </summary>
public class TopProductBar : ObservableObject
{
    public string ProductName { get; init; } = string.Empty;

    public decimal Revenue { get; init; }

    public double BarWidth { get; init; }
}

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Height given to the best trend day; other days scale proportionally.
    /// </summary>
    private const double MaxTrendBarHeight = 100;

    private readonly IReportApiClient _reportApi;
    private readonly IStockReportApiClient _stockReportApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService _session;
    private readonly BusinessModeContext _businessMode;
    private readonly QuickAccessService _quickAccess;

    public DashboardViewModel(
        IReportApiClient reportApi,
        IStockReportApiClient stockReportApi,
        IFuelStationApiClient fuelApi,
        UserSessionService session,
        BusinessModeContext businessMode,
        QuickAccessService quickAccess)
    {
        _quickAccess = quickAccess;
        _reportApi = reportApi;
        _stockReportApi = stockReportApi;
        _fuelApi = fuelApi;
        _session = session;
        _businessMode = businessMode;
        // The load starts without being awaited, so data arrives after construction.
        _ = LoadAsync();
    }

    public string WelcomeText => $"Welcome back, {_session.FullName ?? "User"}!";

    public IReadOnlyList<NavTile> QuickTiles => _quickAccess.QuickTiles;

    public bool IsPetrolPumpMode => _businessMode.CurrentType == BusinessType.PetrolPump;

    [ObservableProperty]
    private decimal todaySales;

    [ObservableProperty]
    private int todayInvoiceCount;

    [ObservableProperty]
    private decimal todayAverageInvoice;

    [ObservableProperty]
    private int lowStockCount;

    [ObservableProperty]
    private int tanksBelowSafeStockCount;

    public ObservableCollection<ChartBarViewModel> SalesTrend { get; } = new();

    public ObservableCollection<TopProductBar> TopProducts { get; } = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// When Open has no handler, choosing a tile does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenTile(NavTile tile) => _quickAccess.Open?.Invoke(tile.Item);

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var today = DateTime.Today;

            var todaySummary = await _reportApi.GetDashboardAsync(today, today);
            TodaySales = todaySummary.SalesSummary.TotalSales;
            TodayInvoiceCount = todaySummary.SalesSummary.InvoiceCount;
            TodayAverageInvoice = todaySummary.SalesSummary.AverageInvoiceValue;

            // Going back six days from today gives a seven-day window that includes today.
            var weekSummary = await _reportApi.GetDashboardAsync(today.AddDays(-6), today);

            // An empty trend leaves maxDaily at 0, so every bar gets height 0 instead of dividing
            // by zero.
            var maxDaily = weekSummary.DailySalesTrend.Count > 0
                ? weekSummary.DailySalesTrend.Max(d => d.Total)
                : 0m;
            SalesTrend.Clear();
            foreach (var day in weekSummary.DailySalesTrend)
            {
                // With totals of 50 and 200, the heights are 25 and 100. Any day with sales is
                // raised to at least 4 so it stays visible.
                var barHeight = maxDaily > 0 ? (double)(day.Total / maxDaily) * MaxTrendBarHeight : 0d;
                SalesTrend.Add(new ChartBarViewModel
                {
                    Date = day.Date,
                    Total = day.Total,
                    BarHeight = Math.Max(barHeight, day.Total > 0 ? 4 : 0)
                });
            }

            // The maximum covers every returned product, not only the five displayed. With
            // revenues of 400 and 100, the widths are 200 and 50, and every bar is at least 4
            // wide.
            var maxRevenue = weekSummary.TopProducts.Count > 0
                ? weekSummary.TopProducts.Max(p => p.Revenue)
                : 0m;
            TopProducts.Clear();
            foreach (var product in weekSummary.TopProducts.Take(5))
            {
                var barWidth = maxRevenue > 0 ? (double)(product.Revenue / maxRevenue) * 200 : 0d;
                TopProducts.Add(new TopProductBar
                {
                    ProductName = product.ProductName,
                    Revenue = product.Revenue,
                    BarWidth = Math.Max(barWidth, 4)
                });
            }

            var lowStock = await _stockReportApi.GetLowStockAsync();
            LowStockCount = lowStock.Count;

            // Outside petrol pump mode, the tank count is not updated and keeps its earlier value.
            if (IsPetrolPumpMode)
            {
                var tanks = await _fuelApi.GetTanksAsync();
                TanksBelowSafeStockCount = tanks.Count(t => t.IsBelowSafeStock);
            }
        }
        catch (Exception ex)
        {
            // A failure skips the remaining calls, and values already set stay on screen.
            ErrorMessage = $"Could not load dashboard data: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
