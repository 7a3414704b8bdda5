/*
 * Builds the dashboard's KPI cards, seven-day sales bars, top-seller list and alert lines from
 * several report API clients, loading once at construction and again whenever the refresh command
 * runs. Every remote call goes through Try, which turns any exception into null, so a failing
 * source shows "-", an empty subtitle or no alert instead of aborting the refresh. RefreshAsync
 * builds each set in a local list, then clears and refills the bound collection, loading alerts
 * last. Tile and alert clicks are handed to QuickAccessService for navigation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Dashboard;

public partial class ModernDashboardViewModel : ObservableObject
{
    private readonly IReportApiClient _reportApi;
    private readonly IVatReportApiClient _vatApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly ISalesApiClient _salesApi;
    private readonly IZatcaApiClient _zatcaApi;
    private readonly IStockReportApiClient _stockApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly UserSessionService _session;
    private readonly BusinessModeContext _businessMode;
    private readonly QuickAccessService _quickAccess;
    private readonly LocalizationService _loc;

    /// <summary>
    /// These collections are only cleared and refilled, never reassigned, so the view keeps binding
    /// to the same instances.
    /// </summary>
    public ObservableCollection<KpiCard> Cards { get; } = new();
    public ObservableCollection<WeekBar> Bars { get; } = new();
    public ObservableCollection<TopSeller> TopItems { get; } = new();
    public ObservableCollection<AlertLine> Alerts { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string updatedText = string.Empty;

    public ModernDashboardViewModel(
        IReportApiClient reportApi, IVatReportApiClient vatApi, ICustomerApiClient customerApi,
        ISalesApiClient salesApi, IZatcaApiClient zatcaApi, IStockReportApiClient stockApi,
        IShiftApiClient shiftApi, IFuelStationApiClient fuelApi, UserSessionService session,
        BusinessModeContext businessMode, QuickAccessService quickAccess, LocalizationService loc)
    {
        _reportApi = reportApi; _vatApi = vatApi; _customerApi = customerApi; _salesApi = salesApi;
        _zatcaApi = zatcaApi; _stockApi = stockApi; _shiftApi = shiftApi; _fuelApi = fuelApi;
        _session = session; _businessMode = businessMode; _quickAccess = quickAccess; _loc = loc;
        _ = RefreshAsync(); // fire-and-forget initial load; IsLoading gates re-entry
    }

    public IReadOnlyList<NavTile> QuickTiles => _quickAccess.QuickTiles;
    /// <summary>
    /// Nothing raises a change for this automatically when TopItems changes, so RefreshAsync raises
    /// it after refilling the list.
    /// </summary>
    public bool NoTopItems => TopItems.Count == 0;

    [RelayCommand]
    private void OpenTile(NavTile tile) => _quickAccess.Open?.Invoke(tile.Item);

    [RelayCommand]
    private void OpenAlert(AlertLine alert)
    {
        // Alerts built with a null target, such as the tank and all-good lines, do nothing when
        // clicked.
        if (alert.TargetKey != null)
            _quickAccess.OpenByKey(alert.TargetKey);
    }

    /// <summary>
    /// Math.Round on a decimal rounds half to even, so 1234.565 becomes 1234.56, then "1,234.56"
    /// with invariant grouping.
    /// </summary>
    private static string Money(decimal v) => Math.Round(v, 2).ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static (string Change, string Dir) Change(decimal now, decimal before)
    {
        // A base within half a cent of zero returns empty strings, which hides the comparison text
        // and avoids dividing by zero.
        if (Math.Abs(before) < 0.005m) return (string.Empty, string.Empty);
        // Dividing by the absolute base keeps the arrow tied to whether the value rose. For
        // example, now 1100 and before 1000 give 10, shown as "▲ 10.0 %" with "up".
        var pct = (now - before) / Math.Abs(before) * 100m;
        return ((pct >= 0 ? "▲ " : "▼ ") + Math.Abs(pct).ToString("0.0", CultureInfo.InvariantCulture) + " %",
                pct >= 0 ? "up" : "down");
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (IsLoading) return; // single-flight: drop concurrent / rapid-fire calls
        IsLoading = true;
        try
        {
            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var cards = new List<KpiCard>();

            // Today sales
            var dToday = await Try(() => _reportApi.GetDashboardAsync(today, today));
            // When either day fails to load, its total counts as 0. A zero yesterday hides the
            // comparison instead of showing an infinite rise.
            var dYest = await Try(() => _reportApi.GetDashboardAsync(today.AddDays(-1), today.AddDays(-1)));
            var chToday = Change(dToday?.SalesSummary.TotalSales ?? 0m, dYest?.SalesSummary.TotalSales ?? 0m);
            cards.Add(new KpiCard(
                _loc["Dash.SalesToday"],
                dToday == null ? "-" : Money(dToday.SalesSummary.TotalSales),
                "\uE719", "#146C94",
                dToday == null ? string.Empty : $"{dToday.SalesSummary.InvoiceCount} {_loc["Dash.Invoices"]}" +
                    (chToday.Change.Length > 0 ? $"   {chToday.Change} {_loc["Dash.VsYesterday"]}" : string.Empty),
                chToday.Dir));

            // Cash in drawer (open shift)
            var shiftId = _session.OpenShiftSessionId;
            // With no open shift id the summary call is skipped, and the card shows the no-shift
            // text.
            var shift = shiftId.HasValue
                ? await Try(() => _shiftApi.GetShiftSummaryAsync(shiftId.Value))
                : null;
            cards.Add(new KpiCard(
                _loc["Dash.Cash"],
                shift == null ? "-" : Money(shift.ExpectedClosingCash),
                "\uE8C7", "#B45309",
                shift == null ? _loc["Dash.NoShift"] : _loc["Dash.CashSub"]));

            // Month sales + vs last month
            var dMonth = await Try(() => _reportApi.GetDashboardAsync(monthStart, today));
            var prevStart = monthStart.AddMonths(-1);
            // Ends the previous month on the same day number as today, clamped to that month's
            // length. If today is the 31st and the previous month has 29 days, Min gives 29, so
            // prevEnd is prevStart plus 28 days.
            var prevEnd = prevStart.AddDays(Math.Min(today.Day, DateTime.DaysInMonth(prevStart.Year, prevStart.Month)) - 1);
            var dPrev = await Try(() => _reportApi.GetDashboardAsync(prevStart, prevEnd));
            // Month-to-date is compared against the same span of the previous month, not against
            // that whole month.
            var chMonth = Change(dMonth?.SalesSummary.TotalSales ?? 0m, dPrev?.SalesSummary.TotalSales ?? 0m);
            cards.Add(new KpiCard(
                _loc["Dash.Month"],
                dMonth == null ? "-" : Money(dMonth.SalesSummary.TotalSales),
                "\uE787", "#4338CA",
                chMonth.Change.Length > 0
                    ? $"{chMonth.Change} {_loc["Dash.VsLastMonth"]}"
                    : $"{dMonth?.SalesSummary.InvoiceCount ?? 0} {_loc["Dash.Invoices"]}",
                chMonth.Dir));

            // Purchases this month
            cards.Add(new KpiCard(
                _loc["Dash.Purchases"],
                dMonth == null ? "-" : Money(dMonth.PurchaseSummary.TotalPurchases),
                "\uE7BF", "#7C3AED",
                dMonth == null ? string.Empty : $"{dMonth.PurchaseSummary.InvoiceCount} {_loc["Dash.Invoices"]}"));

            // VAT due this quarter
            var qStart = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
            // qStart maps the month to its quarter's first month, e.g. month 5 gives (4/3)*3+1 =
            // 4. qEnd is only shown as a label, and VAT is summed from qStart up to today.
            var qEnd = qStart.AddMonths(3).AddDays(-1);
            var vat = await Try(() => _vatApi.GetVatSummaryAsync(qStart, today));
            cards.Add(new KpiCard(
                _loc["Dash.Vat"],
                vat == null ? "-" : Money(vat.NetVatPayable),
                "\uE8EF", "#BE123C",
                $"{_loc["Dash.QuarterEnds"]} {qEnd.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}"));

            // Total receivables
            var recv = await Try(() => _customerApi.GetReceivablesAsync());
            // Only positive balances are counted, so customers in credit neither lower the total
            // nor appear in the count.
            var withBal = recv?.Where(c => c.CurrentBalance > 0).ToList();
            cards.Add(new KpiCard(
                _loc["Dash.Owe"],
                withBal == null ? "-" : Money(withBal.Sum(c => c.CurrentBalance)),
                "\uE716", "#15803D",
                withBal == null ? string.Empty : $"{withBal.Count} {_loc["Dash.Customers"]}"));

            // The cards are swapped in together after all six are built, so the view never shows a
            // partial set.
            Cards.Clear();
            foreach (var c in cards) Cards.Add(c);

            // 7-day sales bars
            var week = await Try(() => _reportApi.GetDashboardAsync(today.AddDays(-6), today));
            var trend = week?.DailySalesTrend.ToDictionary(d => d.Date.Date, d => d.Total)
                        ?? new Dictionary<DateTime, decimal>();
            // The scale is at least 1, so an empty or all-zero week divides safely and small
            // totals are not stretched to full height.
            var maxVal = Math.Max(1m, trend.Values.DefaultIfEmpty(0m).Max());
            // Arabic culture is used only for weekday names, while amounts keep invariant
            // formatting.
            var ar = _loc.CurrentLanguage == AppLanguage.Arabic
                ? new CultureInfo("ar-SA")
                : CultureInfo.InvariantCulture;
            Bars.Clear();
            // Seven bars run oldest first, ending at today, which is the only bar flagged.
            for (var d = today.AddDays(-6); d <= today; d = d.AddDays(1))
            {
                // Days missing from the trend count as 0, getting an empty label and the 2-unit
                // minimum height.
                var v = trend.TryGetValue(d, out var tv) ? tv : 0m;
                // Height scales to 120 at the week's maximum, e.g. 500 against a maximum of 1000
                // gives 60. Negative totals clamp to the minimum.
                Bars.Add(new WeekBar(
                    d.ToString("ddd", ar),
                    v == 0m ? string.Empty : Math.Round(v).ToString("#,##0", CultureInfo.InvariantCulture),
                    Math.Max(2, (double)(120m * Math.Max(0m, v) / maxVal)),
                    d == today));
            }

            // Top items (this month)
            TopItems.Clear();
            // Top items reuse the month report, and a failed month load leaves the list empty.
            foreach (var p in (dMonth?.TopProducts ?? Enumerable.Empty<RetailPOS.Application.DTOs.TopProductDto>()).Take(6))
                TopItems.Add(new TopSeller(p.ProductName, p.QtySold, p.Revenue));
            OnPropertyChanged(nameof(NoTopItems));

            // Alerts load after the cards and bars are updated, so their calls do not delay those
            // sections.
            await LoadAlertsAsync();

            UpdatedText = _loc["Dash.Updated"] + " " + DateTime.Now.ToString("HH:mm");
        }
        finally { IsLoading = false; }
    }

    private async Task LoadAlertsAsync()
    {
        var alerts = new List<AlertLine>();
        // The no-shift alert only appears for users who can open the sales invoice screen, which
        // it links to.
        if (!_session.OpenShiftSessionId.HasValue && _quickAccess.Has("SalesInvoice"))
            alerts.Add(new AlertLine(_loc["Dash.AlertNoShift"], "\uE8C7", "#B91C1C", "SalesInvoice"));

        var low = await Try(() => _stockApi.GetLowStockAsync());
        if (low is { Count: > 0 })
            alerts.Add(new AlertLine($"{low.Count} {_loc["Dash.AlertLowStock"]}", "\uE7BA", "#B45309", "StockReorder"));

        var held = await Try(() => _salesApi.GetHeldOrdersAsync());
        if (held is { Count: > 0 })
            alerts.Add(new AlertLine($"{held.Count} {_loc["Dash.AlertHeld"]}", "\uE769", "#4338CA", "HoldOrders"));

        // The submission queue is only queried when the user has access to that screen.
        if (_quickAccess.Has("ZatcaSubmissionQueue"))
        {
            var q = await Try(() => _zatcaApi.GetPendingAndFailedAsync());
            var overdue = q?.Count(x => x.IsOverdue) ?? 0;
            var failed = q?.Count(x => x.Stage == "Rejected") ?? 0;
            // The pattern binds before &&, so waiting counts these stages only when not overdue. A
            // rejected overdue entry still counts under both overdue and failed.
            var waiting = q?.Count(x => x.Stage is "Waiting" or "Retry" or "NotIssued" && !x.IsOverdue) ?? 0;
            if (overdue > 0) alerts.Add(new AlertLine($"{overdue} {_loc["Dash.AlertZatcaOverdue"]}", "\uE7BA", "#B91C1C", "ZatcaSubmissionQueue"));
            if (failed > 0) alerts.Add(new AlertLine($"{failed} {_loc["Dash.AlertZatcaFailed"]}", "\uE783", "#B91C1C", "ZatcaSubmissionQueue"));
            if (waiting > 0) alerts.Add(new AlertLine($"{waiting} {_loc["Dash.AlertZatcaWaiting"]}", "\uE823", "#B45309", "ZatcaSubmissionQueue"));
        }

        // Tank checks run only in petrol pump mode, and their alert has no target to open.
        if (_businessMode.CurrentType == BusinessType.PetrolPump)
        {
            var tanks = await Try(() => _fuelApi.GetTanksAsync());
            var bad = tanks?.Count(t => t.IsBelowSafeStock) ?? 0;
            if (bad > 0) alerts.Add(new AlertLine($"{bad} {_loc["Dash.AlertTanks"]}", "\uE7BA", "#B91C1C", null));
        }

        // The all-good line appears only when no other alert was added, including when every
        // source failed to load.
        if (alerts.Count == 0)
            alerts.Add(new AlertLine(_loc["Dash.AllGood"], "\uE73E", "#15803D", null));

        Alerts.Clear();
        foreach (var a in alerts) Alerts.Add(a);
    }

    /// <summary>
    /// Every exception is swallowed and reported as null, which callers treat as "unavailable". The
    /// class constraint makes null a valid result.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T>> load) where T : class
    {
        try { return await load(); } catch { return null; }
    }
}
