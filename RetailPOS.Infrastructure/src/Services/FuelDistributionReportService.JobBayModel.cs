/*
 * Builds fuel-distribution reports from trips, loads, deliveries and adjustments. Each public
 * method reads its rows through the shared Context into memory, then combines them with in-memory
 * LINQ. Trips are selected by FilterTrips; FilterTripLoads, FilterDeliveries and
 * FilterTripAdjustments nest that trip query as a subquery and add product or station conditions.
 * Adjustment litres are signed by Net, with gains positive and shrinks negative, and
 * ValueAdjustmentsAsync also attaches a signed amount from the linked journal. Invoice cost comes
 * from stock movements through CalculateCostOfGoodsSoldAsync, and dates are bucketed in local time
 * through Local.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    /// <summary>
    /// Returns one row per trip and product for every trip not yet Closed, ignoring FilterTrips'
    /// date, driver and tanker conditions. Only JobBayId narrows the trips, and ProductId is
    /// applied to the finished rows.
    /// </summary>
    public async Task<IReadOnlyList<FuelTripProductBalanceDto>> GetActiveTripBalancesAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = Context.FuelTrips.Where(t => t.Status != FuelTripStatus.Closed);
        if (filter.JobBayId.HasValue) trips = trips.Where(t => t.JobBayId == filter.JobBayId);

        // Trip rows are materialised first so their ids can go into the Contains filters below and
        // so tripMap can be built from them.
        var tripRows = await trips
            .Select(t => new { t.Id, t.TripNo, t.JobBayId, t.TankerStockId, t.TankerName })
            .ToListAsync(ct);
        var tripIds = tripRows.Select(t => t.Id).ToList();

        // Loads are grouped on the server by trip and product, so each pair appears at most once
        // with its summed litres.
        var loads = await Context.FuelTripLoads.Where(l => tripIds.Contains(l.FuelTripId))
            .GroupBy(l => new { l.FuelTripId, l.ProductId })
            .Select(g => new { g.Key.FuelTripId, g.Key.ProductId, Qty = g.Sum(x => x.QuantityLiters) })
            .ToListAsync(ct);
        var deliveries = await Context.FuelTripDeliveries.Where(d => tripIds.Contains(d.FuelTripId))
            .GroupBy(d => new { d.FuelTripId, d.ProductId })
            .Select(g => new { g.Key.FuelTripId, g.Key.ProductId, Qty = g.Sum(x => x.QuantityLiters) })
            .ToListAsync(ct);
        // Adjustments are also grouped by Kind, because Net needs the kind to decide the sign of
        // each group's litres.
        var adjustments = await Context.FuelTripAdjustments.Where(a => tripIds.Contains(a.FuelTripId))
            .GroupBy(a => new { a.FuelTripId, a.ProductId, a.Kind })
            .Select(g => new { g.Key.FuelTripId, g.Key.ProductId, g.Key.Kind, Qty = g.Sum(x => x.QuantityLiters) })
            .ToListAsync(ct);

        // Product names are fetched only for products that have loads or deliveries, the same
        // source the row keys come from. A trip and product with adjustments but no loads or
        // deliveries yields no row.
        var productIds = loads.Select(l => l.ProductId).Concat(deliveries.Select(d => d.ProductId)).Distinct().ToList();
        var names = await Context.Products.Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Every load and delivery was restricted to tripIds, so the tripMap lookup for a key's
        // trip id always finds its trip.
        var tripMap = tripRows.ToDictionary(t => t.Id);
        return loads.Select(l => (l.FuelTripId, l.ProductId))
            .Concat(deliveries.Select(d => (d.FuelTripId, d.ProductId)))
            .Distinct()
            .Select(k =>
            {
                var trip = tripMap[k.FuelTripId];
                var loaded = loads.Where(l => l.FuelTripId == k.FuelTripId && l.ProductId == k.ProductId).Sum(l => l.Qty);
                var delivered = deliveries.Where(d => d.FuelTripId == k.FuelTripId && d.ProductId == k.ProductId).Sum(d => d.Qty);
                // Example: loaded 10,000, delivered 9,950, LoadShrink 30 and DischargeGain 5 give
                // an adjustment of −25 and a balance of 10,000 − 9,950 − 25 = 25.
                var adjustment = adjustments.Where(a => a.FuelTripId == k.FuelTripId && a.ProductId == k.ProductId).Sum(a => Net(a.Kind, a.Qty));
                return new FuelTripProductBalanceDto(trip.Id, trip.TripNo, trip.JobBayId,
                    trip.TankerName, trip.TankerStockId,
                    k.ProductId, names.GetValueOrDefault(k.ProductId, "?"), loaded, delivered, adjustment, loaded - delivered + adjustment);
            })
            .Where(b => !filter.ProductId.HasValue || b.ProductId == filter.ProductId)
            .OrderBy(b => b.JobBayId).ThenBy(b => b.ProductId)
            .ToList();
    }

    /// <summary>
    /// Returns one summary line per trip matching FilterTrips. A trip with no loads or deliveries
    /// still gets a line, with zero sums.
    /// </summary>
    public async Task<IReadOnlyList<FuelTripSummaryLineDto>> GetTripSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = FilterTrips(filter);
        var tripRows = await trips.Select(t => new { t.Id, t.TripNo, t.LoadedAt, t.TankerName, t.DriverName, t.Status, LoadedName = t.LinkedTanker != null ? t.LinkedTanker.TankerName : null }).ToListAsync(ct);
        var ids = tripRows.Select(t => t.Id).ToList();

        var loads = await Context.FuelTripLoads.Where(l => ids.Contains(l.FuelTripId)).Select(l => new { l.FuelTripId, l.QuantityLiters }).ToListAsync(ct);
        var deliveries = await Context.FuelTripDeliveries.Where(d => ids.Contains(d.FuelTripId)).Select(d => new { d.FuelTripId, d.QuantityLiters, d.Tax, d.Net }).ToListAsync(ct);
        var adjustments = await Context.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)).Select(a => new { a.FuelTripId, a.Kind, a.QuantityLiters }).ToListAsync(ct);

        return tripRows.Select(t =>
        {
            var tripDeliveries = deliveries.Where(d => d.FuelTripId == t.Id).ToList();
            var loaded = loads.Where(l => l.FuelTripId == t.Id).Sum(l => l.QuantityLiters);
            var delivered = tripDeliveries.Sum(d => d.QuantityLiters);
            var adjustment = adjustments.Where(a => a.FuelTripId == t.Id).Sum(a => Net(a.Kind, a.QuantityLiters));
            // The balance argument comes before the adjustment argument, so keep this order in
            // step with the DTO's constructor.
            return new FuelTripSummaryLineDto(t.Id, t.TripNo, t.LoadedAt, t.LoadedName ?? t.TankerName, t.DriverName, t.Status.ToString(),
                loaded,
                delivered,
                loaded - delivered + adjustment,
                adjustment,
                tripDeliveries.Sum(d => d.Tax),
                tripDeliveries.Sum(d => d.Net));
        }).ToList();
    }

    /// <summary>
    /// Profit per trip is sale (delivery Net minus Tax) less invoice cost less the signed value of
    /// the trip's adjustments.
    /// </summary>
    public async Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await FilterTrips(filter)
            .Select(t => new { t.Id, t.TripNo, t.LoadedAt, t.TankerName, t.DriverName, t.Status })
            .ToListAsync(ct);
        var ids = trips.Select(t => t.Id).ToList();

        var deliveries = await Context.FuelTripDeliveries.Where(d => ids.Contains(d.FuelTripId))
            .Select(d => new { d.FuelTripId, d.QuantityLiters, d.SalesInvoiceId, d.Net, d.Tax })
            .ToListAsync(ct);
        // Cost is fetched only for invoiced deliveries; deliveries with no SalesInvoiceId add sale
        // but no cost.
        var cogs = await CalculateCostOfGoodsSoldAsync(deliveries.Where(d => d.SalesInvoiceId != null).Select(d => d.SalesInvoiceId!.Value).Distinct().ToList(), ct);
        var adjustments = await ValueAdjustmentsAsync(Context.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)), ct);
        var loads = await Context.FuelTripLoads.Where(l => ids.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters, l.PurchaseRate })
            .ToListAsync(ct);

        return trips.Select(t =>
        {
            var tripDeliveries = deliveries.Where(x => x.FuelTripId == t.Id).ToList();
            var sale = tripDeliveries.Sum(x => x.Net - x.Tax);
            // Invoice ids are made distinct within the trip, so an invoice covering several of its
            // deliveries is costed once. An invoice with no stock movements reads as 0.
            var cost = tripDeliveries.Where(x => x.SalesInvoiceId != null).Select(x => x.SalesInvoiceId!.Value).Distinct().Sum(id => cogs.GetValueOrDefault(id));
            var tripAdjustments = adjustments.Where(a => a.TripId == t.Id).ToList();
            var adjustmentValue = tripAdjustments.Sum(a => a.Value);
            var delivered = tripDeliveries.Sum(x => x.QuantityLiters);
            // Shrink values come back negative from ValueAdjustmentsAsync. Example: sale 5,000,
            // cost 4,200 and one LoadShrink valued 50 (adjustmentValue −50) give profit 850.
            var profit = sale - cost - adjustmentValue;
            var tripLoads = loads.Where(l => l.FuelTripId == t.Id).ToList();
            // Load value is litres times purchase rate, rounded to 2 places. Profit per delivered
            // litre is rounded to 4 places, and is 0 when nothing was delivered, to avoid dividing
            // by zero.
            return new FuelTripProfitLineDto(t.Id, t.TripNo, t.LoadedAt, t.TankerName, t.DriverName, t.Status.ToString(),
                tripLoads.Sum(l => l.QuantityLiters), delivered, tripAdjustments.Sum(a => a.Qty),
                Math.Round(tripLoads.Sum(l => l.QuantityLiters * l.PurchaseRate), 2), sale, Math.Round(cost, 2), adjustmentValue, Math.Round(profit, 2),
                delivered > 0 ? Math.Round(profit / delivered, 4) : 0m);
        }).ToList();
    }

    /// <summary>
    /// Groups matching trips by the pair of driver employee id and driver name, so one employee
    /// recorded under two names yields two lines.
    /// </summary>
    public async Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await FilterTrips(filter).Select(t => new { t.Id, t.DriverEmployeeId, t.DriverName }).ToListAsync(ct);
        var ids = trips.Select(t => t.Id).ToList();
        var loads = await Context.FuelTripLoads.Where(l => ids.Contains(l.FuelTripId)).Select(l => new { l.FuelTripId, l.QuantityLiters }).ToListAsync(ct);
        var deliveries = await Context.FuelTripDeliveries.Where(d => ids.Contains(d.FuelTripId)).Select(d => new { d.FuelTripId, d.QuantityLiters, d.Net }).ToListAsync(ct);
        var adjustments = await ValueAdjustmentsAsync(Context.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)), ct);

        return trips.GroupBy(t => new { t.DriverEmployeeId, t.DriverName })
            .Select(g =>
            {
                var tripIds = g.Select(t => t.Id).ToHashSet();
                var loaded = loads.Where(l => tripIds.Contains(l.FuelTripId)).Sum(l => l.QuantityLiters);
                var driverDeliveries = deliveries.Where(d => tripIds.Contains(d.FuelTripId)).ToList();
                // Adjustment here is signed litres, not money, so gains and shrinks offset each
                // other.
                var adjustment = adjustments.Where(a => tripIds.Contains(a.TripId)).Sum(a => a.Qty);
                // The adjustment percentage is relative to loaded litres. Example: loaded 20,000
                // with adjustment −50 gives −0.25; with nothing loaded it is 0.
                return new FuelDriverPerformanceLineDto(g.Key.DriverEmployeeId, g.Key.DriverName, tripIds.Count, driverDeliveries.Count, loaded,
                    driverDeliveries.Sum(x => x.QuantityLiters), adjustment, loaded > 0 ? Math.Round(adjustment / loaded * 100, 3) : 0m, driverDeliveries.Sum(x => x.Net));
            }).ToList();
    }

    /// <summary>
    /// Composes optional conditions onto the trip query without executing it. Callers either
    /// materialise it or nest its ids as a subquery.
    /// </summary>
    private IQueryable<FuelTrip> FilterTrips(FuelReportFilterDto filter)
    {
        var trips = Context.FuelTrips.AsQueryable();
        // FromDate is taken as a local calendar day; its local midnight is converted to UTC and
        // used as an inclusive lower bound on LoadedAt.
        if (filter.FromDate.HasValue) { var fromUtc = Local(filter.FromDate.Value).Date.ToUniversalTime(); trips = trips.Where(t => t.LoadedAt >= fromUtc); }
        // ToDate uses the start of the following local day as an exclusive bound. Example: ToDate
        // 5 March keeps trips loaded before local midnight starting 6 March, so all of 5 March is
        // included.
        if (filter.ToDate.HasValue) { var toUtc = Local(filter.ToDate.Value).Date.AddDays(1).ToUniversalTime(); trips = trips.Where(t => t.LoadedAt < toUtc); }
        if (filter.TankerStockId.HasValue) trips = trips.Where(t => t.TankerStockId == filter.TankerStockId);
        if (filter.DriverId.HasValue) trips = trips.Where(t => t.DriverEmployeeId == filter.DriverId);
        if (filter.TransportContractorId.HasValue) trips = trips.Where(t => t.TransportContractorId == filter.TransportContractorId);
        if (filter.JobBayId.HasValue) trips = trips.Where(t => t.JobBayId == filter.JobBayId);
        // A product filter keeps a trip when any load or any delivery of it is for that product;
        // the trip's other products are not removed here.
        if (filter.ProductId.HasValue) trips = trips.Where(t => t.FuelTripLoads.Any(l => l.ProductId == filter.ProductId) || t.FuelTripDeliveries.Any(d => d.ProductId == filter.ProductId));
        return trips;
    }

    /// <summary>
    /// Rows come only from the product ids returned by BulkDailyGateway.DischargeProductIdsAsync,
    /// so a product with movements that is not in that list gets no line.
    /// </summary>
    public async Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var productIds = await BulkDailyGateway.DischargeProductIdsAsync(ct);
        if (filter.ProductId.HasValue)
            productIds = productIds.Where(p => p == filter.ProductId.GetValueOrDefault()).ToList();

        var load = await FilterTripLoads(filter).Select(l => new { l.ProductId, l.QuantityLiters, l.PurchaseRate }).ToListAsync(ct);
        var del = await FilterDeliveries(filter).Select(d => new { d.ProductId, d.QuantityLiters, d.Net, d.Tax }).ToListAsync(ct);
        var names = await Context.Products.Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var adjustments = await ValueAdjustmentsAsync(FilterTripAdjustments(filter), ct);

        return productIds.Select(id =>
        {
            var la = load.Where(x => x.ProductId == id).ToList();
            var da = del.Where(x => x.ProductId == id).ToList();
            var qty = la.Sum(x => x.QuantityLiters);
            var gross = la.Sum(x => x.QuantityLiters * x.PurchaseRate);
            var net = da.Sum(x => x.QuantityLiters);
            var grossPos = da.Sum(x => x.Net - x.Tax);
            // Buy rate is a litre-weighted average. Example: 6,000 L at 1.10 and 4,000 L at 1.20
            // give gross 11,400 and buy 11,400 / 10,000 = 1.14.
            var buy = qty > 0 ? gross / qty : 0m;
            // Sell rate is pre-tax delivery value per delivered litre. The margin in the DTO is
            // reported only when both loaded and delivered litres are positive; otherwise it is 0.
            var sell = net > 0 ? grossPos / net : 0m;
            return new FuelProductSummaryLineDto(
                id, names.GetValueOrDefault(id, "?"),
                qty, Math.Round(gross, 2), Math.Round(buy, 4), net, grossPos, Math.Round(sell, 4),
                net > 0 && qty > 0 ? Math.Round(sell - buy, 4) : 0m,
                adjustments.Where(a => a.ProductId == id).Sum(a => a.Qty));
        }).ToList();
    }

    /// <summary>
    /// Returns one line for every local day in the range, including days with no movements, which
    /// get zero sums.
    /// </summary>
    public async Task<IReadOnlyList<FuelDailyMovementLineDto>> GetDailyMovementAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var load = await FilterTripLoads(filter).Select(l => new { l.LoadedAt, l.QuantityLiters }).ToListAsync(ct);
        var del = await FilterDeliveries(filter).Select(d => new { d.DeliveredAt, d.QuantityLiters, d.Net }).ToListAsync(ct);
        var adjustments = await FilterTripAdjustments(filter).Select(a => new { a.CreatedAt, a.Kind, a.QuantityLiters }).ToListAsync(ct);
        // DefaultIfEmpty supplies the current time when no rows exist, so Min and Max below do not
        // throw; the range then falls back to today's local date.
        var dates = load.Select(x => x.LoadedAt).Concat(del.Select(x => x.DeliveredAt)).Concat(adjustments.Select(x => x.CreatedAt)).DefaultIfEmpty(DateTime.UtcNow).ToList();
        // Filter dates, when given, set the ends of the range; otherwise the earliest and latest
        // movement dates set them.
        var from = filter.FromDate.HasValue ? Local(filter.FromDate.Value).Date : Local(dates.Min()).Date;
        var to = filter.ToDate.HasValue ? Local(filter.ToDate.Value).Date : Local(dates.Max()).Date;

        // Sums one adjustment kind for one local day. These litres stay unsigned, because each
        // kind has its own column.
        decimal Adjusted(DateTime day, FuelAdjustmentKind kind) =>
            adjustments.Where(a => a.Kind == kind && Local(a.CreatedAt).Date == day).Sum(a => a.QuantityLiters);

        // An empty range can occur when `to` is earlier than `from`; in that case Range gets a
        // count of 0.
        return Enumerable.Range(0, Math.Max(0, (to - from).Days + 1)).Select(x => from.AddDays(x)).Select(day => new FuelDailyMovementLineDto(
            day,
            load.Where(l => Local(l.LoadedAt).Date == day).Sum(l => l.QuantityLiters),
            del.Where(d => Local(d.DeliveredAt).Date == day).Sum(d => d.QuantityLiters),
            Adjusted(day, FuelAdjustmentKind.LoadGain),
            Adjusted(day, FuelAdjustmentKind.LoadShrink),
            Adjusted(day, FuelAdjustmentKind.DischargeGain),
            Adjusted(day, FuelAdjustmentKind.DischargeShrink),
            del.Where(d => Local(d.DeliveredAt).Date == day).Sum(d => d.Net))).ToList();
    }

    /// <summary>
    /// Groups deliveries of the matching trips by customer station. Unlike FilterDeliveries, this
    /// does not apply the station filter or a delivery-level product filter.
    /// </summary>
    public async Task<IReadOnlyList<FuelCustomerPerformanceLineDto>> GetCustomerPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await FilterTrips(filter).Select(t => t.Id).ToListAsync(ct);
        var deliveries = await Context.FuelTripDeliveries.Where(d => trips.Contains(d.FuelTripId)).Select(d => new { d.FuelTripId, d.CustomerStationId, d.QuantityLiters, d.SalesInvoiceId, d.RetailRate }).ToListAsync(ct);
        var invoiceCost = await CalculateCostOfGoodsSoldAsync(deliveries.Where(d => d.SalesInvoiceId != null).Select(d => d.SalesInvoiceId!.Value).Distinct().ToList(), ct);
        // All station names are loaded so that each group key can be labelled, falling back to "?"
        // for an unknown id.
        var stationRows = await Context.CustomerStations.Select(c => new { c.Id, c.Name }).ToListAsync(ct);
        var names = stationRows.ToDictionary(c => c.Id, c => c.Name);

        return deliveries.GroupBy(d => d.CustomerStationId).Select(g =>
        {
            // Despite its name, this value is the litres on invoiced deliveries. It drives the
            // per-litre margin below.
            var value = g.Where(d => d.SalesInvoiceId != null).Sum(d => d.QuantityLiters);
            // Each invoiced delivery is priced at its own retail rate; uninvoiced deliveries add
            // no revenue.
            var revenue = g.Where(d => d.SalesInvoiceId != null).Sum(d => d.QuantityLiters * d.RetailRate);
            // Each invoice is costed once per station, even when several of the station's
            // deliveries share it.
            var cost = g.Where(d => d.SalesInvoiceId != null).Select(d => d.SalesInvoiceId!.Value).Distinct().Sum(id => invoiceCost.GetValueOrDefault(id));
            // The delivery count and total litres include uninvoiced deliveries, whereas revenue
            // and cost cover invoiced ones only. Margin per invoiced litre is rounded to 4 places.
            return new FuelCustomerPerformanceLineDto(g.Key, names.GetValueOrDefault(g.Key, "?"), g.Count(), g.Sum(d => d.QuantityLiters), Math.Round(revenue, 2), Math.Round(cost, 2), Math.Round(revenue - cost, 2), value > 0 ? Math.Round((revenue - cost) / value, 4) : 0m, null);
        }).ToList();
    }

    /// <summary>
    /// The trip ids stay an unexecuted query, so EF Core can translate the Contains into a subquery
    /// instead of sending a list.
    /// </summary>
    private IQueryable<FuelTripLoad> FilterTripLoads(FuelReportFilterDto filter)
    {
        var ids = FilterTrips(filter).Select(t => t.Id);
        var q = Context.FuelTripLoads.Where(l => ids.Contains(l.FuelTripId));
        if (filter.ProductId.HasValue) q = q.Where(l => l.ProductId == filter.ProductId);
        return q;
    }

    /// <summary>
    /// Adds the station and product filters to the deliveries of the matching trips.
    /// </summary>
    private IQueryable<FuelTripDelivery> FilterDeliveries(FuelReportFilterDto filter)
    {
        var ids = FilterTrips(filter).Select(t => t.Id);
        var q = Context.FuelTripDeliveries.Where(d => ids.Contains(d.FuelTripId));
        if (filter.CustomerStationId.HasValue) q = q.Where(d => d.CustomerStationId == filter.CustomerStationId);
        if (filter.ProductId.HasValue) q = q.Where(d => d.ProductId == filter.ProductId);
        return q;
    }

    /// <summary>
    /// Adds the product filter to the adjustments of the matching trips; adjustments have no
    /// station condition.
    /// </summary>
    private IQueryable<FuelTripAdjustment> FilterTripAdjustments(FuelReportFilterDto filter)
    {
        var ids = FilterTrips(filter).Select(t => t.Id);
        var q = Context.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId));
        if (filter.ProductId.HasValue) q = q.Where(a => a.ProductId == filter.ProductId);
        return q;
    }

    /// <summary>
    /// Returns each adjustment with signed litres and a signed amount taken from the TotalDebit of
    /// its linked journal entry.
    /// </summary>
    private async Task<List<(int TripId, int ProductId, DateTime At, FuelAdjustmentKind Kind, decimal Qty, decimal Value)>> ValueAdjustmentsAsync(IQueryable<FuelTripAdjustment> query, CancellationToken ct)
    {
        var rows = await query
            .Select(a => new { a.FuelTripId, a.ProductId, a.CreatedAt, a.Kind, a.QuantityLiters, a.JournalEntryId })
            .ToListAsync(ct);
        // Journal ids are de-duplicated so each journal is read once, even when several
        // adjustments share it.
        var journalIds = rows.Where(r => r.JournalEntryId.HasValue).Select(r => r.JournalEntryId!.Value).Distinct().ToList();
        var amounts = await Context.Journals
            .Where(j => journalIds.Contains(j.Id))
            .Select(j => new { j.Id, j.TotalDebit })
            .ToDictionaryAsync(j => j.Id, j => j.TotalDebit, ct);

        return rows.Select(r =>
        {
            // An adjustment with no journal, or whose journal is not found, is valued at 0.
            var amount = r.JournalEntryId.HasValue ? amounts.GetValueOrDefault(r.JournalEntryId.Value) : 0m;
            // Gains of either kind get a positive sign and shrinks are negated, matching the
            // rule used in Net.
            var sign = r.Kind is FuelAdjustmentKind.LoadGain or FuelAdjustmentKind.DischargeGain ? 1m : -1m;
            // Example: a DischargeShrink of 40 L whose journal debit is 52 becomes Qty −40 and
            // Value −52.
            return (r.FuelTripId, r.ProductId, r.CreatedAt, r.Kind, sign * r.QuantityLiters, sign * amount);
        }).ToList();
    }

    /// <summary>
    /// Costs each invoice as the sum of Quantity × UnitCost over its stock movements. Invoices
    /// without movements are left out of the dictionary, and callers read them as 0.
    /// </summary>
    private async Task<Dictionary<int, decimal>> CalculateCostOfGoodsSoldAsync(IReadOnlyCollection<int> invoiceIds, CancellationToken ct)
    {
        var movements = await Context.StockMovements
            .Where(m => m.SalesInvoiceId != null && invoiceIds.Contains(m.SalesInvoiceId.Value))
            .Select(m => new { SalesInvoiceId = m.SalesInvoiceId!.Value, m.Quantity, m.UnitCost })
            .ToListAsync(ct);
        return movements.GroupBy(m => m.SalesInvoiceId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity * m.UnitCost));
    }

    /// <summary>
    /// Lists customers with a positive outstanding balance: revenue from invoiced deliveries less
    /// settled second-leg amounts.
    /// </summary>
    public async Task<IReadOnlyList<FuelCustomerBalanceLineDto>> GetCustomerBalanceAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var stationIds = await Context.CustomerStations.Select(c => c.Id).ToListAsync(ct);
        // Whole delivery entities are loaded, limited to invoiced ones, after the trip, station
        // and product filters.
        var deliveries = await FilterDeliveries(filter).Where(d => d.SalesInvoiceId != null).ToListAsync(ct);
        var invoiceIds = deliveries.Select(d => d.SalesInvoiceId!.Value).Distinct().ToList();
        var invoiceCost = await CalculateCostOfGoodsSoldAsync(invoiceIds, ct);
        // Customers are kept only when their id is also a station id, and deliveries are matched
        // to them by CustomerStationId, so the two id sets are used as the same keys.
        var customers = await Context.Customers.Where(c => stationIds.Contains(c.Id)).Select(c => new { c.Id, c.Name }).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // All settled rows are loaded and summed per CustomerId in memory.
        var settled = await Context.PaperOnlySecondLegCustomerBalances
            .Where(a => a.Status == PaperSecondLegStatus.Settled)
            .ToListAsync(ct);

        return customers.Keys.Select(id =>
        {
            var ds = deliveries.Where(d => d.CustomerStationId == id).ToList();
            var value = ds.Sum(d => d.QuantityLiters);
            // Revenue uses each delivery's retail rate. Example: 1,000 L at 1.50 plus 500 L at
            // 1.60 give 2,300.
            var revenue = ds.Sum(d => d.QuantityLiters * d.RetailRate);
            var cost = ds.Where(d => d.SalesInvoiceId != null).Select(d => d.SalesInvoiceId!.Value).Distinct().Sum(id => invoiceCost.GetValueOrDefault(id));
            var paid = settled.Where(s => s.CustomerId == id).Sum(s => s.Amount);
            // Balance = revenue − settled amounts; the cost of goods is the seller's and is only
            // shown. Only rows with a positive balance are kept, sorted with the largest first.
            var balance = revenue - paid;
            // The last field is the newest invoiced delivery's date passed through Local, or null
            // when the customer has no deliveries. Balance per litre is rounded to 3 places.
            return new FuelCustomerBalanceLineDto(id, customers[id], balance, value > 0 ? Math.Round(balance / value, 3) : 0m, ds.Count, value, revenue, cost, paid, Math.Round(balance, 2), ds.Where(d => d.SalesInvoiceId != null).OrderByDescending(d => d.DeliveredAt).Take(1).Select(d => (DateTime?)Local(d.DeliveredAt.Date)).FirstOrDefault());
        }).Where(r => r.TotalBalance > 0 && (!filter.CustomerId.HasValue || r.CustomerId == filter.CustomerId)).OrderByDescending(r => r.TotalBalance).ToList();
    }

    /// <summary>
    /// Signs adjustment litres by kind: both gain kinds keep their sign and every other kind is
    /// negated. For example, Net(LoadShrink, 30) returns −30.
    /// </summary>
    private static decimal Net(FuelAdjustmentKind k, decimal q) => k is FuelAdjustmentKind.LoadGain or FuelAdjustmentKind.DischargeGain ? q : -q;
    /// <summary>
    /// Only UTC values are converted to local time; Local and Unspecified values are returned
    /// unchanged, so their date is taken as already local.
    /// </summary>
    private static DateTime Local(DateTime d) => d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
}
