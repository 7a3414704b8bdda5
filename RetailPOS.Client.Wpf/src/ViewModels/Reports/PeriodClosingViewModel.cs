/*
 * Builds a closing summary for the day, month or year containing SelectedDate: sales totals with
 * top products, profit and loss, cash movement and stock value. Construction, changes to the
 * period type or date, and the generated LoadCommand all go through RunExclusiveAsync, so only one
 * LoadCoreAsync runs at a time. LoadCoreAsync checks permission, derives the date range, then
 * calls four API clients one after another. If any call throws, the later steps are skipped and
 * the message is shown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

public partial class PeriodClosingViewModel : ObservableObject
{
    private readonly IReportApiClient _reportApi;
    private readonly IFinancialReportApiClient _financialApi;
    private readonly IAccountingApiClient _accountingApi;
    private readonly IStockReportApiClient _stockApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Single-slot gate. Extra callers wait instead of being dropped, so each queued request still
    /// runs a full reload once the previous one finishes.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public string[] PeriodTypes { get; } = new[] { "Daily", "Monthly", "Yearly" };

    [ObservableProperty]
    private string selectedPeriodType = "Daily";

    partial void OnSelectedPeriodTypeChanged(string value) =>
        _ = RunExclusiveAsync(LoadCoreAsync);

    [ObservableProperty]
    private DateTime selectedDate;

    partial void OnSelectedDateChanged(DateTime value) =>
        _ = RunExclusiveAsync(LoadCoreAsync);

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string periodLabel = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    // Sales Summary
    [ObservableProperty] private decimal totalSales;
    [ObservableProperty] private int invoiceCount;
    public ObservableCollection<TopProductDto> TopProducts { get; } = new();

    // P&L
    [ObservableProperty] private decimal revenue;
    [ObservableProperty] private decimal costOfGoodsSold;
    [ObservableProperty] private decimal grossProfit;
    [ObservableProperty] private decimal totalOperatingExpenses;
    [ObservableProperty] private decimal netProfit;

    // Cash
    [ObservableProperty] private decimal openingCash;
    [ObservableProperty] private decimal closingCash;
    [ObservableProperty] private decimal netCashMovement;

    // Stock
    [ObservableProperty] private decimal currentStockValue;

    public PeriodClosingViewModel(
        IReportApiClient reportApi,
        IFinancialReportApiClient financialApi,
        IAccountingApiClient accountingApi,
        IStockReportApiClient stockApi,
        PermissionContext permissions)
    {
        _reportApi = reportApi;
        _financialApi = financialApi;
        _accountingApi = accountingApi;
        _stockApi = stockApi;
        _permissions = permissions;
        // Setting SelectedDate here fires OnSelectedDateChanged, which queues a load before the
        // explicit one on the next line.
        SelectedDate = DateTime.Today;
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Serializes every load entry point (the SelectedDate/SelectedPeriodType changed
    /// handlers, plus the manual Refresh button) through one in-flight operation at a
    /// time, so overlapping requests never run concurrently.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); } finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Monthly and Yearly build their bounds at midnight from the year and month, and Daily strips
    /// the time with .Date. So To is always the start of the last day in the range.
    /// </summary>
    private (DateTime From, DateTime To) GetPeriodRange()
    {
        switch (SelectedPeriodType)
        {
            case "Monthly":
                var firstOfMonth = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                // Moving to the first of the next month and stepping back one day gives the
                // month's last day. For February in a leap year this yields the 29th.
                var lastOfMonth = new DateTime(SelectedDate.Year, SelectedDate.Month, 1).AddMonths(1).AddDays(-1);
                return (firstOfMonth, lastOfMonth);
            case "Yearly":
                var firstOfYear = new DateTime(SelectedDate.Year, 1, 1);
                var lastOfYear = new DateTime(SelectedDate.Year, 12, 31);
                return (firstOfYear, lastOfYear);
            // Any value other than "Monthly" or "Yearly" is treated as a single day.
            default: // Daily
                return (SelectedDate.Date, SelectedDate.Date);
        }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        // Returns before IsBusy is set, so the figures from the previous load stay on screen.
        if (!_permissions.CanView(PermissionModule.ReportsDashboard))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        IsBusy = true;
        StatusMessage = null;

        try
        {
            var (from, to) = GetPeriodRange();
            
            // Formats with the current culture. Daily gives day, full month name and year, and
            // Yearly gives only the year.
            PeriodLabel = SelectedPeriodType switch
            {
                "Monthly" => from.ToString("MMMM yyyy"),
                "Yearly" => from.ToString("yyyy"),
                _ => from.ToString("d MMMM yyyy")
            };

            // 1. Sales & Top Products
            var dashboard = await _reportApi.GetDashboardAsync(from, to);
            TotalSales = dashboard.SalesSummary.TotalSales;
            InvoiceCount = dashboard.SalesSummary.InvoiceCount;
            TopProducts.Clear();
            // Keeps at most the first five products, in the order the dashboard returns them.
            foreach (var p in dashboard.TopProducts.Take(5))
                TopProducts.Add(p);

            // 2. P&L
            var pnl = await _financialApi.GetProfitAndLossAsync(from, to);
            Revenue = pnl.Revenue;
            CostOfGoodsSold = pnl.CostOfGoodsSold;
            GrossProfit = pnl.GrossProfit;
            TotalOperatingExpenses = pnl.TotalOperatingExpenses;
            NetProfit = pnl.NetProfit;

            // 3. Cash Balance
            var accounts = await _accountingApi.GetAccountsAsync();
            // The cash account is found by its code "1000". If no account has that code, the cash
            // figures are zeroed so that values from an earlier period are not left showing.
            var cashAccount = accounts.FirstOrDefault(a => a.Code == "1000");
            if (cashAccount != null)
            {
                var ledger = await _accountingApi.GetLedgerAsync(cashAccount.Id, from, to);
                OpeningCash = ledger.Summary.OpeningBalance;
                // The summary's NetBalance is used as the closing cash, and the movement is
                // derived from it. For example, an opening of 500 and a closing of 800 gives 300.
                ClosingCash = ledger.Summary.NetBalance;
                NetCashMovement = ClosingCash - OpeningCash;
            }
            else
            {
                OpeningCash = 0m;
                ClosingCash = 0m;
                NetCashMovement = 0m;
            }

            // 4. Stock Summary
            var stockVal = await _stockApi.GetStockValuationAsync();
            CurrentStockValue = stockVal.TotalValue;
        }
        catch (Exception ex)
        {
            // Shows only the top-level message. Sections updated before the failure keep their new
            // values, while later sections keep their earlier ones.
            StatusMessage = "Failed to load closing summary: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
