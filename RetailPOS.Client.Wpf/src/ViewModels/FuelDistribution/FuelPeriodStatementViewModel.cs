/*
 * Builds a four-part fuel statement for one period: incoming loads, outgoing deliveries, per-trip
 * variance and a summary. The constructor sets the current month to date and starts
 * LoadFiltersAsync without waiting. That method fills the filter lists and the company name, then
 * runs the first LoadAsync. LoadAsync fetches four ledgers with one filter and passes them to
 * Build, which returns four sections in a fixed order. Each section holds a ReportResultDto and
 * localized headers, and the grid, the CSV export, the PDF print and the PDF save all read from
 * those sections. Permission checks decide whether the report can be viewed, exported, printed and
 * opened in the studio.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Reports;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

/// <summary>
/// The consolidated fuel-distribution statement.
///
/// Four printable tables for one period, each its own section, printed and
/// exported together, and each section with a template can be pushed into the
/// Report Studio for custom formatting:
/// <list type="bullet">
///   <item><b>Incoming</b> - every load into a tanker (from the depot);</item>
///   <item><b>Outgoing</b> - every delivery into a customer's tank (to the station);</item>
///   <item><b>Trip variance</b> - loaded/delivered/shortage/excess/returned/remaining;</item>
///   <item><b>Summary</b> - purchased, sold, difference, shortage/excess, remaining.</item>
/// </list>
///
/// Each section carries its own column layout and total row in a
/// <see cref="ReportResultDto"/>, so the grid, print and export share one source.
/// </summary>
public partial class FuelPeriodStatementViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly IReportLibraryApiClient _reports;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// May be null. When it is null, CanOpenStudio is false, so no section is offered for
    /// customising and CustomiseInStudio returns early.
    /// </summary>
    private readonly IShellNavigationService? _nav;

    [ObservableProperty]
    private DateTime fromDate;

    [ObservableProperty]
    private DateTime toDate;

    [ObservableProperty]
    private FuelProductOptionDto? product;

    [ObservableProperty]
    private TankerDto? tanker;

    [ObservableProperty]
    private FuelPartyOptionDto? depot;

    [ObservableProperty]
    private FuelPartyOptionDto? station;

    [ObservableProperty]
    private string companyName;

    [ObservableProperty]
    private string periodText;

    /// <summary>
    /// Starts empty. Export and both PDF commands do nothing until a successful LoadAsync replaces
    /// this with Build's four sections in their fixed order.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<FuelStatementSection> sections;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    public FuelPeriodStatementViewModel(IFuelDistributionApiClient api,
                                        IReportLibraryApiClient reports,
                                        ISystemSettingsApiClient settings,
                                        PermissionContext permissions,
                                        LocalizationService loc,
                                        IShellNavigationService? nav = null)
    {
        _api = api;
        _reports = reports;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        _nav = nav;

        // The default period runs from the first of the current month to today. On the 17th, for
        // example, it covers days 1 to 17.
        var now = DateTime.Today;
        fromDate = new DateTime(now.Year, now.Month, 1);
        toDate = now;
        companyName = string.Empty;
        periodText = string.Empty;
        sections = Array.Empty<FuelStatementSection>();

        // The task is discarded. LoadFiltersAsync catches its own filter errors and always
        // finishes by running LoadAsync, so the report appears without any user action.
        _ = LoadFiltersAsync();
    }

    public ObservableCollection<FuelProductOptionDto> Products { get; } = new();
    public ObservableCollection<TankerDto> Tankers { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Depots { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Stations { get; } = new();

    /// <summary>
    /// Localized title, also used in the PDF header and as the stem of export file names.
    /// </summary>
    public string Title => _loc["UI.FuelPeriodStatement"];

    private async Task LoadFiltersAsync()
    {
        try
        {
            // Fetched before the filter lists. CompanyNameAsync never throws, so a settings
            // failure cannot block the filters.
            CompanyName = await CompanyNameAsync();

            // The lists are only appended to, which relies on this method running once, from the
            // constructor.
            foreach (var product in await _api.GetFuelProductsAsync())
                Products.Add(product);
            foreach (var tanker in await _api.GetTankersAsync(includeInactive: false))
                Tankers.Add(tanker);
            foreach (var party in await _api.GetDepotsAsync())
                Depots.Add(party);
            foreach (var party in await _api.GetStationsAsync())
                Stations.Add(party);
        }
        catch (Exception ex)
        {
            // Lists filled before the failing call stay populated and later ones stay empty. The
            // report then loads with whatever filters can be chosen.
            StatusMessage = "Could not load the filters: " + ex.Message;
        }

        // Runs after the catch so the report loads even if the filters failed. On success
        // LoadAsync sets StatusMessage to null, which replaces the filter error.
        await LoadAsync();
    }

    private async Task<string> CompanyNameAsync()
    {
        try
        {
            // Tries the first setting key and falls back to the second only when the first is null
            // or blank. Any exception gives an empty name.
            var name = await _settings.GetValueAsync("General.BusinessName");
            if (string.IsNullOrWhiteSpace(name))
                name = await _settings.GetValueAsync("Business.Name");

            return name?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    [RelayCommand]
    private async Task PresetAsync(string? preset)
    {
        // For ThisWeek, ((int)DayOfWeek + 6) % 7 counts back to Monday: Monday gives 0 and Sunday
        // gives 6, so on a Wednesday the range starts 2 days back. LastMonth runs from the first
        // of the previous month to the day before this month starts. A null or unknown preset
        // falls back to month to date.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var (from, to) = preset switch
        {
            "Today" => (today, today),
            "ThisWeek" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            "LastMonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "ThisYear" => (new DateTime(today.Year, 1, 1), today),
            _ => (monthStart, today)
        };

        FromDate = from;
        ToDate = to;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Clears all four selections first, then reloads once with no filters.
        Product = null;
        Tanker = null;
        Depot = null;
        Station = null;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without view permission nothing is fetched, and the current Sections stay as they are.
        if (!_permissions.CanView(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to view this report.";
            return;
        }

        // Only the date parts are compared, so times of day never make an equal pair look
        // reversed.
        if (FromDate.Date > ToDate.Date)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            return;
        }

        IsBusy = true;
        try
        {
            // Depot is sent as the supplier id and Station as the customer id. A filter with no
            // selection passes a null id.
            var filter = new FuelReportFilterDto(
                FromDate.Date, ToDate.Date,
                ProductId: Product?.Id,
                TankerId: Tanker?.Id,
                SupplierId: Depot?.Id,
                CustomerId: Station?.Id);

            // The four calls run one after another. If any of them throws, Sections and PeriodText
            // keep their previous values and only the status message changes.
            var loadings = await _api.GetLoadingReportAsync(filter);
            var deliveries = await _api.GetDeliveriesAsync(filter);
            var reconciliation = await _api.GetReconciliationAsync(filter);
            var profit = await _api.GetTripProfitabilityAsync(filter);

            Sections = Build(loadings, deliveries, reconciliation, profit);
            // Reads as the localized From and To words with dd-MMM-yyyy dates, followed by
            // FilterSuffix for any active filters.
            PeriodText = $"{_loc["Common.From"]} {FromDate:dd-MMM-yyyy} {_loc["Common.To"]} {ToDate:dd-MMM-yyyy}" + FilterSuffix();

            // Index 0 is incoming and index 1 is outgoing, counted after Build drops cancelled
            // loads and unconfirmed deliveries. The message shows only when both are empty.
            StatusMessage = Sections[0].Result.Rows.Count == 0 && Sections[1].Result.Rows.Count == 0
                ? "No fuel was loaded or delivered in this period."
                : null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load report: " + ex.Message;
        }
        finally
        {
            // In finally so the busy flag clears on failure as well.
            IsBusy = false;
        }
    }

    private string FilterSuffix()
    {
        var parts = new List<string>();
        if (Product is not null) parts.Add(_loc["Common.Product"] + ": " + Product.Name);
        if (Tanker is not null) parts.Add(_loc["UI.FuelTanker"] + ": " + Tanker.Name);
        if (Depot is not null) parts.Add(_loc["UI.FuelDepot"] + ": " + Depot.Name);
        if (Station is not null) parts.Add(_loc["UI.FuelStation"] + ": " + Station.Name);

        // With a product and a tanker chosen this gives "  |  Product: X  |  Tanker: Y", separated
        // from the dates by the leading bar.
        return parts.Count == 0 ? string.Empty : "  |  " + string.Join("  |  ", parts);
    }

    /// <summary>
    /// Builds one column definition. The total flag marks columns that carry a sum in the total
    /// row.
    /// </summary>
    private static ReportColumnDto Col(string key, ReportColumnKind kind, bool total = false)
        => new(key, kind, total);

    /// <summary>
    /// Builds the four statement tables from the four ledgers.
    /// </summary>
    public IReadOnlyList<FuelStatementSection> Build(
        IReadOnlyList<FuelLoadingReportLineDto> loadings,
        IReadOnlyList<FuelDeliveryDto> deliveries,
        IReadOnlyList<FuelReconciliationLineDto> reconciliation,
        IReadOnlyList<FuelTripProfitLineDto> profit)
    {
        // Goes in the first cell of each total row.
        var totalText = _loc["UI.ReportTotal"];

        // ---- 1. Incoming (loadings) ----
        var incoming = loadings
            .Where(l => l.TripStatus != "Cancelled")
            .OrderBy(l => l.LoadedAt)
            .ThenBy(l => l.TripNo)
            .ToList();

        // Thirteen columns. Their order must match each row array, the total array and the header
        // keys passed to Section position by position.
        var incomingColumns = new[]
        {
            Col("Date", ReportColumnKind.Date), Col("Trip", ReportColumnKind.Text),
            Col("PurchaseInvoice", ReportColumnKind.Text), Col("DepotInvoice", ReportColumnKind.Text),
            Col("DepotOrder", ReportColumnKind.Text), Col("Depot", ReportColumnKind.Label),
            Col("Tanker", ReportColumnKind.Label), Col("Driver", ReportColumnKind.Label),
            Col("Product", ReportColumnKind.Label), Col("Liters", ReportColumnKind.Quantity, total: true),
            Col("Rate", ReportColumnKind.Money), Col("Amount", ReportColumnKind.Money, total: true),
            Col("Status", ReportColumnKind.Label)
        };

        // Rows come only from loads whose trip is not Cancelled, sorted by load time and then by
        // trip number.
        var loadRows = incoming.Select(l => new object[]
        {
            l.LoadedAt, l.TripNo, l.PurchaseInvoiceNo, l.SupplierInvoiceNo, l.DepotOrderNo,
            l.SupplierName, l.TankerName, l.DriverName, l.ProductName, l.QuantityLiters, l.PurchaseRate,
            l.Amount, l.TripStatus
        }).ToList();

        // Text cells are null. Liters and Amount are sums, but the Rate cell is a weighted
        // average. For example, 1000 L for 2500 plus 3000 L for 9000 gives 11500 / 4000 = 2.875,
        // shown as 2.88, or null when there are no liters.
        var loadTotals = new object[]
        {
            totalText, null, null, null, null, null, null, null, null,
            incoming.Sum(l => l.QuantityLiters), AverageRate(incoming.Sum(l => l.Amount), incoming.Sum(l => l.QuantityLiters)),
            incoming.Sum(l => l.Amount), null
        };

        // Handed to the Report Studio when this section is customised. A section with no template
        // id cannot be customised.
        const string incomingTemplate = "fuelIncomingRegister";

        var incomingSection = Section("UI.FuelIncomingSection", incomingTemplate, incomingColumns, loadRows, loadTotals,
            new[]
            {
                "Common.Date", "UI.FuelTrip", "UI.FuelPurchaseInvoiceNo", "UI.FuelSupplierInvoiceNo", "UI.FuelDepotOrderNo",
                "UI.FuelDepot", "UI.FuelTanker", "UI.FuelDriver", "Common.Product", "UI.FuelLiters",
                "UI.FuelRatePerLiter", "Common.Amount", "Common.Status"
            });

        // ---- 2. Outgoing (deliveries) ----
        var outgoing = deliveries
            .Where(d => d.Status == "Confirmed")
            .OrderBy(d => d.DeliveredAt)
            .ThenBy(d => d.DeliveryNo)
            .ToList();

        // Seventeen columns over Confirmed deliveries only, ordered by delivery time and then
        // delivery number.
        var outgoingColumns = new[]
        {
            Col("Date", ReportColumnKind.Date), Col("Delivery", ReportColumnKind.Text),
            Col("Invoice", ReportColumnKind.Text), Col("Station", ReportColumnKind.Label),
            Col("Po", ReportColumnKind.Text), Col("Trip", ReportColumnKind.Text),
            Col("Tanker", ReportColumnKind.Label), Col("Driver", ReportColumnKind.Label),
            Col("Product", ReportColumnKind.Label), Col("Liters", ReportColumnKind.Quantity, total: true),
            Col("Meter", ReportColumnKind.Quantity, total: true),
            Col("Rate", ReportColumnKind.Money), Col("Discount", ReportColumnKind.Money, total: true),
            Col("Amount", ReportColumnKind.Money, total: true), Col("Payment", ReportColumnKind.Label),
            Col("Received", ReportColumnKind.Money, total: true), Col("Balance", ReportColumnKind.Money, total: true)
        };

        // Payment shows the delivery's payment mode only when money was received, otherwise
        // "Credit". Balance is the invoice total minus the amount received, so a 500 invoice with
        // 200 received shows a balance of 300.
        var deliveryRows = outgoing.Select(d => new object[]
        {
            d.DeliveredAt, d.DeliveryNo, d.SalesInvoiceNo, d.CustomerName, d.CustomerPoNo,
            d.TripNo, d.TankerName, d.DriverName, d.ProductName, d.QuantityLiters,
            d.MeterQuantityLiters, d.Rate, d.DiscountAmount, d.InvoiceTotal,
            d.AmountReceived > 0m ? d.PaymentMode : "Credit", d.AmountReceived, d.InvoiceTotal - d.AmountReceived
        }).ToList();

        // A missing meter reading counts as 0 in the Meter sum. The average rate is weighted by
        // liters from Rate alone: 100 L at 2.00 plus 300 L at 2.40 gives (200 + 720) / 400 = 2.30.
        var deliveryTotals = new object[]
        {
            totalText, null, null, null, null, null, null, null, null,
            outgoing.Sum(d => d.QuantityLiters), outgoing.Sum(d => d.MeterQuantityLiters ?? 0m),
            AverageRate(outgoing.Sum(d => d.QuantityLiters * d.Rate), outgoing.Sum(d => d.QuantityLiters)),
            outgoing.Sum(d => d.DiscountAmount), outgoing.Sum(d => d.InvoiceTotal), null,
            outgoing.Sum(d => d.AmountReceived), outgoing.Sum(d => d.InvoiceTotal) - outgoing.Sum(d => d.AmountReceived)
        };

        const string outgoingTemplate = "fuelOutgoingRegister";

        var outgoingSection = Section("UI.FuelOutgoingSection", outgoingTemplate, outgoingColumns, deliveryRows, deliveryTotals,
            new[]
            {
                "Common.Date", "UI.FuelDeliveryNo", "UI.FuelSaleInvoiceNo", "UI.FuelStation", "UI.FuelCustomerPo",
                "UI.FuelTrip", "UI.FuelTanker", "UI.FuelDriver", "Common.Product", "UI.FuelLiters",
                "UI.FuelMeter", "UI.FuelRatePerLiter", "Common.Discount", "UI.FuelAmountInclTax", "Common.PaymentMode",
                "UI.FuelReceivedAtDelivery", "UI.FuelBalanceDue"
            });

        // ---- 3. Trip variance (reconciliation) ----
        // The money columns come off the trip profitability ledger, matched by
        // trip number.
        var money = profit
            .GroupBy(p => p.TripNo)
            .ToDictionary(g => g.Key, g => g.First());

        // Eighteen columns. Indexes 4 to 16 are numeric and summed into the total row, index 10 is
        // Remaining, 15 is ShortageCost, 16 is Margin and 17 is Status.
        var varianceColumns = new[]
        {
            Col("Trip", ReportColumnKind.Text), Col("LoadedAt", ReportColumnKind.DateTime), Col("Tanker", ReportColumnKind.Label),
            Col("Product", ReportColumnKind.Label),
            Col("Loaded", ReportColumnKind.Quantity, total: true), Col("Delivered", ReportColumnKind.Quantity, total: true),
            Col("Shortage", ReportColumnKind.Quantity, total: true), Col("Excess", ReportColumnKind.Quantity, total: true),
            Col("Returned", ReportColumnKind.Quantity, total: true), Col("Transferred", ReportColumnKind.Quantity, total: true),
            Col("Remaining", ReportColumnKind.Quantity, total: true), Col("InTanker", ReportColumnKind.Quantity, total: true),
            Col("Unreconciled", ReportColumnKind.Quantity, total: true),
            Col("PurchaseCost", ReportColumnKind.Money, total: true), Col("Sales", ReportColumnKind.Money, total: true),
            Col("ShortageCost", ReportColumnKind.Money, total: true), Col("Margin", ReportColumnKind.Money, total: true),
            Col("Status", ReportColumnKind.Label)
        };

        // Typed as object[] lists to fit Section, though the money cells may hold null.
        var varianceRows = new List<object[]>();

        // The material cost of the fuel still sitting in a tanker: sum of
        // remaining-liters × that trip's own cost per litre.
        decimal materialRemaining = 0m;
        // The money lookup keeps only the first profit line per trip number. A trip may have
        // several reconciliation lines, one per product, so this set puts its money cells on the
        // first of those lines only. That keeps the money totals from counting a trip more than
        // once.
        var seenTrips = new HashSet<string>();

        // Trips with a profit line are ordered by its load time. Trips without one sort last
        // through DateTime.MaxValue, and ties break on trip number and then product name.
        foreach (var line in reconciliation
            .OrderBy(r => money.TryGetValue(r.TripNo, out var key) ? key.LoadedAt : DateTime.MaxValue)
            .ThenBy(r => r.TripNo).ThenBy(r => r.ProductName))
        {
            // When the trip has no profit line, trip is null, first is false, and the load-time
            // and money cells stay null.
            money.TryGetValue(line.TripNo, out var trip);
            var first = trip is not null && seenTrips.Add(line.TripNo);

            // Values each line's remaining liters at its trip's cost per litre. For example, a
            // cost of 10000 over 4000 L gives 2.50/L, so 200 L remaining adds 500. The guard skips
            // trips with no loaded liters, which would divide by zero.
            if (trip is not null && trip.LoadedLiters > 0m)
            {
                materialRemaining += line.RemainingLiters * trip.PurchaseCost / trip.LoadedLiters;
            }

            // first is true only when trip is non-null, which is what the null-forgiving accesses
            // rely on.
            varianceRows.Add(new object?[]
            {
                line.TripNo, trip?.LoadedAt, line.TankerName, line.ProductName,
                line.LoadedLiters, line.DeliveredLiters, line.ShortageLiters, line.ExcessLiters,
                line.ReturnedLiters, line.TransferredLiters, line.RemainingLiters,
                line.TankerStockLiters, line.UnreconciledLiters,
                first ? trip!.PurchaseCost : null,
                first ? trip!.SalesRevenue : null,
                first ? trip!.ShortageCost : null,
                first ? trip!.GrossMargin : null,
                line.TripStatus
            });
        }

        const string varianceTemplate = "fuelTripVariance";

        // Same length as the columns. Trip, LoadedAt, Tanker, Product and Status stay null, and
        // the label goes in the first cell.
        var varianceTotals = new object?[varianceColumns.Length];
        varianceTotals[0] = totalText;
        // Sums indexes 4 through 16. Cells that hold no decimal, such as the null money cells on a
        // trip's later lines, count as 0.
        for (var i = 4; i <= 16; i++)
        {
            var column = i;
            varianceTotals[i] = varianceRows.Sum(r => (r[column] as decimal?) ?? 0m);
        }

        var varianceSection = Section("UI.FuelVarianceSection", varianceTemplate, varianceColumns, varianceRows, varianceTotals,
            new[]
            {
                "UI.FuelTrip", "UI.FuelLoadedAt", "UI.FuelTanker", "Common.Product",
                "UI.FuelLoaded", "UI.FuelDelivered", "UI.FuelShortage", "UI.FuelKindExcess",
                "UI.FuelReturned", "UI.FuelTransferred", "UI.FuelRemaining", "UI.FuelTankerStock",
                "UI.FuelUnreconciled", "UI.FuelPurchaseValue", "UI.FuelRevenueExTax",
                "UI.FuelShortageCost", "UI.FuelGrossProfit", "Common.Status"
            });

        // ---- 4. Summary ----
        var summaryColumns = new[]
        {
            Col("Item", ReportColumnKind.Label), Col("Liters", ReportColumnKind.Quantity),
            Col("Amount", ReportColumnKind.Money)
        };

        // Net shortage in liters is total shortage minus total excess, so 30 L short and 10 L
        // excess gives 20. A negative result means excess outweighed shortage.
        var totalShortageExcess = varianceRows.Sum(r => (decimal)r[6]) - varianceRows.Sum(r => (decimal)r[7]);

        // Purchased and Sold come from the filtered incoming and outgoing lists, with Sold valued
        // at invoice totals. Difference is purchased liters minus sold liters. The shortage,
        // remaining and gross-profit rows reuse the variance totals, and the remaining value is
        // the per-trip material cost rounded to 2 places.
        var summaryRows = new List<object?[]>
        {
            new object?[] { _loc["UI.FuelSumPurchased"], incoming.Sum(l => l.QuantityLiters), incoming.Sum(l => l.Amount) },
            new object?[] { _loc["UI.FuelSumSold"], outgoing.Sum(d => d.QuantityLiters), outgoing.Sum(d => d.InvoiceTotal) },
            new object?[] { _loc["UI.FuelSumDifference"], incoming.Sum(l => l.QuantityLiters) - outgoing.Sum(d => d.QuantityLiters), null },
            new object?[] { _loc["UI.FuelSumShortageExcess"], totalShortageExcess, (decimal?)varianceTotals[15] },
            new object?[] { _loc["UI.FuelSumRemaining"], (decimal?)varianceTotals[10], Math.Round(materialRemaining, 2) },
            new object?[] { _loc["UI.FuelGrossProfit"], null, (decimal?)varianceTotals[16] },
            new object?[] { _loc["UI.FuelReceivedAtDelivery"], null, outgoing.Sum(d => d.AmountReceived) }
        };

        // Gets an all-null totals array, so Section adds no total row to the grid. It has no
        // template id, so it is never customisable.
        var summarySection = Section("UI.FuelSummarySection", null, summaryColumns, summaryRows, new object?[3],
            new[] { "UI.FuelItem", "UI.FuelLiters", "Common.Amount" });

        // The order is fixed; LoadAsync reads indexes 0 and 1 as incoming and outgoing.
        return new[] { incomingSection, outgoingSection, varianceSection, summarySection };
    }

    /// <summary>Weighted rate - total money over total volume, null when there is no volume.</summary>
    private static decimal? AverageRate(decimal amount, decimal liters)
        => liters == 0m ? null : Math.Round(amount / liters, 2);

    /// <summary>
    /// Wraps one table in a ReportResultDto and localizes its title and headers. The total row is
    /// appended to GridRows only when at least one total cell is non-null. CanCustomise is fixed
    /// when the section is built, so a change in permission shows only after the next load.
    /// </summary>
    private FuelStatementSection Section(string titleKey, string? studioTemplateId,
        ReportColumnDto[] columns, List<object[]> rows, object?[] totals, string[] headerKeys)
    {
        var result = new ReportResultDto("fuel.period-statement", columns, rows, totals, false);

        return new FuelStatementSection
        {
            Title = _loc[titleKey],
            Result = result,
            Headers = headerKeys.Select(k => _loc[k]).ToList(),
            GridRows = totals.Any(t => t is not null)
                ? rows.Append(totals).ToList()
                : rows,
            StudioTemplateId = studioTemplateId,
            CanCustomise = studioTemplateId is not null && CanOpenStudio
        };
    }

    [RelayCommand]
    private void CustomiseInStudio(FuelStatementSection? section)
    {
        // Checks CanOpenStudio again here, and that check is what guarantees a non-null navigation
        // service below.
        var id = section?.StudioTemplateId;
        if (id is null || !CanOpenStudio) return;

        var studio = _nav!.CreateInNewScope<ReportStudioViewModel>();
        _nav.ShowViewModel(studio, _loc["Nav.ReportStudio"]);
        // Not awaited. The studio is shown first, then seeded with the template and the current
        // dates.
        studio.StartFromTemplateAsync(id, FromDate.Date, ToDate.Date);
    }

    private bool CanOpenStudio => _nav is not null
        && _permissions.CanView(PermissionModule.ReportStudio);

    /// <summary>
    /// Gives "Title-yyyyMMdd-yyyyMMdd", with slashes, backslashes, colons and ampersands in the
    /// localized title replaced by hyphens.
    /// </summary>
    private string FileBase() => $"{Title}-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}".Replace('/', '-').Replace('\\', '-').Replace(':', '-').Replace('&', '-');

    [RelayCommand]
    private void ExportCsv()
    {
        // Nothing to export until a load has succeeded. The permission check comes before the save
        // dialog opens.
        if (Sections.Count == 0) return;
        if (!_permissions.CanExport(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to export this report.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV Files|*.csv",
            FileName = FileBase() + ".csv"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var writer = new StringBuilder();
            // The file layout is company, title and period lines, then for each section a blank
            // line, its title and the CSV that ReportCsv builds from its result and headers.
            writer.AppendLine(CompanyName).AppendLine(Title).AppendLine(PeriodText);

            foreach (var section in Sections)
            {
                writer.AppendLine().AppendLine(section.Title);
                writer.Append(ReportCsv.Build(section.Result, section.Headers, _loc["UI.ReportTotal"], null));
            }

            // UTF8Encoding(true) writes a byte-order mark, so readers detect UTF-8 for localized
            // text.
            File.WriteAllText(dialog.FileName, writer.ToString(), new UTF8Encoding(true));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Shared by PrintAsync and SavePdfAsync, so both require print permission. It returns null
    /// when there are no sections or permission is denied, and the callers then stop.
    /// </summary>
    private byte[]? Pdf()
    {
        if (Sections.Count == 0) return null;

        if (!_permissions.CanPrint(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to print this report.";
            return null;
        }

        var request = new ReportPrintRequestDto
        {
            Title = Title,
            Subtitle = PeriodText,
            ShopName = CompanyName,
            TotalLabel = _loc["UI.ReportTotal"],
            PrintedLabel = _loc["UI.ReportPrinted"],
            PageLabel = _loc["UI.ReportPage"],
            RightToLeft = _loc.IsRightToLeft
        };

        // All sections go into one PDF built from each Result and Headers, not from GridRows.
        return _reports.RenderSectionsPdf(
            Sections.Select(s => new ReportSectionDto(s.Title, s.Result, s.Headers)).ToList(), request);
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            var pdf = Pdf();
            if (pdf is null) return;

            // A fixed folder under the temp path. The same title and period reuse one file name,
            // so printing again overwrites the earlier file.
            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports", FileBase() + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, pdf);

            // Opens the PDF with the shell's default handler. Printing is done from that viewer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Printing failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SavePdfAsync()
    {
        try
        {
            // The PDF is rendered before the dialog opens, so cancelling the dialog discards it.
            var pdf = Pdf();
            if (pdf is null) return;

            var dialog = new SaveFileDialog
            {
                Filter = "PDF Document (*.pdf)|*.pdf",
                FileName = FileBase() + ".pdf"
            };
            if (dialog.ShowDialog() != true) return;

            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            StatusMessage = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the file: " + ex.Message;
        }
    }
}
