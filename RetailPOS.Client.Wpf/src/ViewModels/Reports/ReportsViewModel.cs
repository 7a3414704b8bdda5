/*
 * Loads a sales and purchase dashboard for a date range from the report API and exposes it as
 * bindable properties and collections for a WPF view. The constructor defaults the range to the
 * last 30 days and starts a load, and the generated command reruns it. Each load first checks
 * Reporting view permission and date order. It then copies the summaries, top products and daily
 * trend, and derives chart bars scaled against the busiest day. On failure the lists are cleared
 * and the error text goes to StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

public class ChartBarViewModel : ObservableObject
{
    public DateTime Date { get; init; }
    public decimal Total { get; init; }
    /// <summary>
    /// Pixel height set by ReportsViewModel, from 2 up to MaxBarHeight.
    /// </summary>
    public double BarHeight { get; init; }
}

public partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// Height given to the bar of the day with the highest total; other bars are proportional to
    /// it.
    /// </summary>
    private const double MaxBarHeight = 160;

    private readonly IReportApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<TopProductDto> TopProducts { get; } = [];
    public ObservableCollection<DailyTotalDto> DailySalesTrend { get; } = [];
    public ObservableCollection<ChartBarViewModel> ChartBars { get; } = [];

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    // Sales summary
    [ObservableProperty] private decimal totalSales;
    [ObservableProperty] private decimal totalTax;
    [ObservableProperty] private decimal totalDiscount;
    [ObservableProperty] private int salesInvoiceCount;
    [ObservableProperty] private decimal averageInvoiceValue;

    // Purchase summary
    [ObservableProperty] private decimal totalPurchases;
    [ObservableProperty] private int purchaseInvoiceCount;

    public ReportsViewModel(IReportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        FromDate = DateTime.Today.AddDays(-30);
        ToDate = DateTime.Today;
        // Not awaited, so the constructor returns before data arrives and the bound properties
        // fill in later.
        LoadAsync();
    }

    /// <summary>
    /// The toolkit generates LoadCommand from this method, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        if (!_permissions.CanView(PermissionModule.Reporting))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        // Only the lists are cleared here; the summary figures keep their values from the previous
        // load.
        if (FromDate > ToDate)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            TopProducts.Clear();
            DailySalesTrend.Clear();
            ChartBars.Clear();
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            var dashboard = await _api.GetDashboardAsync(FromDate, ToDate);

            TotalSales = dashboard.SalesSummary.TotalSales;
            TotalTax = dashboard.SalesSummary.TotalTax;
            TotalDiscount = dashboard.SalesSummary.TotalDiscount;
            SalesInvoiceCount = dashboard.SalesSummary.InvoiceCount;
            AverageInvoiceValue = dashboard.SalesSummary.AverageInvoiceValue;

            TotalPurchases = dashboard.PurchaseSummary.TotalPurchases;
            PurchaseInvoiceCount = dashboard.PurchaseSummary.InvoiceCount;

            TopProducts.Clear();
            foreach (var tp in dashboard.TopProducts)
                TopProducts.Add(tp);

            DailySalesTrend.Clear();
            foreach (var d in dashboard.DailySalesTrend)
                DailySalesTrend.Add(d);

            // Chart bars - scale relative to day with highest total.
            ChartBars.Clear();
            // Max throws on an empty sequence, hence the count guard.
            var maxDailyTotal = dashboard.DailySalesTrend.Count > 0
                ? dashboard.DailySalesTrend.Max(d => d.Total)
                : 0m;
            foreach (var d in dashboard.DailySalesTrend)
            {
                // Example: with a busiest day of 500 and this day at 125, the height is 0.25 × 160
                // = 40. A zero maximum yields 0 rather than dividing by zero.
                var barHeight = maxDailyTotal > 0
                    ? (double)(d.Total / maxDailyTotal) * MaxBarHeight
                    : 0;
                ChartBars.Add(new ChartBarViewModel
                {
                    Date = d.Date,
                    Total = d.Total,
                    BarHeight = Math.Max(2, barHeight) // small floor so every bar is visible
                });
            }

            // Uses the counts just assigned above, so the message reflects this load.
            if (SalesInvoiceCount == 0 && PurchaseInvoiceCount == 0)
            {
                StatusMessage = "No sales or purchase activity in this date range.";
            }
        }
        catch (Exception ex)
        {
            // Summary figures are not reset here and may still show the previous successful load.
            TopProducts.Clear();
            DailySalesTrend.Clear();
            ChartBars.Clear();
            StatusMessage = $"Failed to load report: {ex.Message}";
        }
        finally { IsBusy = false; }
    }
}
