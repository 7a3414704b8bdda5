/*
 * Loads seven fuel-station report sets from the pump routine API into bound collections and prints
 * the monthly return as a table with localized headings. Month supplies the year and month for the
 * P&L, the litres-by-month year and the return, while FromDate and ToDate bound the hourly,
 * nozzle-share and sales-mix queries. One load refreshes every collection in turn.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fuel-station report dashboard. All data comes from the pump routine
/// reporting API.
/// </summary>
public partial class PumpAnalyticsViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly LocalizationService _loc;

    public ObservableCollection<PnlLineDto> Pnl { get; } = [];
    public ObservableCollection<LitersByMonthDto> Liters { get; } = [];
    public ObservableCollection<HourlySalesDto> Hours { get; } = [];
    public ObservableCollection<NozzleShareDto> Nozzles { get; } = [];
    public ObservableCollection<GainLossMonthDto> GainLoss { get; } = [];
    public ObservableCollection<SalesMixDto> Mix { get; } = [];
    public ObservableCollection<MonthlyReturnDto> Return { get; } = [];

    /// <summary>
    /// Only Year and Month are read from this value, so any day within a month selects the same
    /// reports.
    /// </summary>
    [ObservableProperty] private DateTime month = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public PumpAnalyticsViewModel(IPumpRoutineApiClient routine, LocalizationService loc)
    {
        _routine = routine;
        _loc = loc;
        // Not awaited; load failures still end up in StatusMessage through LoadAsync's catch
        // block.
        _ = LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Calls run one after another, so a failure part-way leaves earlier collections
            // refreshed and later ones holding their previous rows.
            Fill(Pnl, await _routine.GetStationPnlAsync(Month.Year, Month.Month));
            Fill(Liters, await _routine.GetLitersByMonthAsync(Month.Year));
            Fill(Hours, await _routine.GetHourlySalesAsync(FromDate, ToDate));
            Fill(Nozzles, await _routine.GetNozzleShareAsync(FromDate, ToDate));
            // The gain/loss trend is always requested with a fixed 12 and ignores the month and
            // date pickers.
            Fill(GainLoss, await _routine.GetGainLossTrendAsync(12));
            Fill(Mix, await _routine.GetSalesMixAsync(FromDate, ToDate));
            Fill(Return, await _routine.GetMonthlyReturnAsync(Month.Year, Month.Month));
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clearing and refilling the same instance keeps existing view bindings attached.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// Prints the Return rows currently loaded, without reloading; the Other column adds Other and
    /// OwnUse together (e.g. 40 + 10 prints 50), and each amount is formatted N0 with no decimals.
    /// </summary>
    [RelayCommand]
    private void PrintReturn()
        => SimplePrint.Table(
            string.Format(_loc["Analytics.ReturnTitle"], Month.ToString("MMMM yyyy")),
            new[] { _loc["UI.FuelType"], _loc["Money.Opening"], _loc["Analytics.Received"],
                    _loc["Analytics.Sold"], _loc["Analytics.GainLoss"], _loc["Analytics.Other"],
                    _loc["Money.Closing"], _loc["Analytics.SalesValue"], _loc["Analytics.SalesTax"] },
            Return.Select(r => (IReadOnlyList<string>)new[]
            {
                r.ProductName, r.Opening.ToString("N0"), r.Received.ToString("N0"),
                r.Sold.ToString("N0"), r.GainLoss.ToString("N0"),
                (r.Other + r.OwnUse).ToString("N0"), r.Closing.ToString("N0"),
                r.SalesValue.ToString("N0"), r.SalesTax.ToString("N0")
            }).ToList(),
            _loc["DaySheet.BlankFooter"]);
}
