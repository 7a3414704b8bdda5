/*
 * Builds the fuel distribution reports: a dashboard summary, tanker and trip utilization, a
 * loading register, customer and supplier totals, driver and product totals, customer balances and
 * station stock. Each public method opens its own database context through Db.Create() and
 * disposes it when it returns, turns the filter into a half-open date range with ResolveRange, and
 * fetches narrow projections without change tracking. Grouping, deduplication by invoice and the
 * arithmetic all happen in memory afterwards. Some figures come from the injected trip, customer
 * and tanker services rather than from this context. The two private trip helpers each open their
 * own separate context.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : Application.Services.IFuelDistributionReportService
{
    /// <summary>
    /// Combines seven independent reads into one summary: deliveries, valued stock movements,
    /// credit adjustments, open trips, customers, tanker statuses and loaded trip lines. Each read
    /// applies its own subset of the filter.
    /// </summary>
    public async Task<FuelReportSummaryDto> GetSummaryAsync(FuelReportFilterDto filter)
    {
        // The context lives until the method returns, so every query below must be awaited before
        // that point.
        await using var db = Db.Create();
        // All date tests below use the half-open form x >= from && x < toExclusive.
        var (from, toExclusive) = ResolveRange(filter);

        // ---- delivered volume & invoiced value ----
        var delivered = await db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .Where(d => filter.ProductId == null || d.ProductId == filter.ProductId)
            .Select(d => new
            {
                d.QuantityLiters,
                d.FuelTripId,
                d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m,
                Paid = d.SalesInvoice != null ? d.SalesInvoice.PaidAmount : 0m
            })
            .ToListAsync();
        // Several deliveries can share one invoice, so ids are made distinct before counting
        // invoices. Deliveries without an invoice count toward litres only.
        var invoiceIds = delivered.Where(d => d.SalesInvoiceId.HasValue).Select(d => d.SalesInvoiceId!.Value).Distinct().ToList();

        // ---- fuel stock valuation (tanker + station) ----
        var stockMove = await db.StockMovements.AsNoTracking()
            .Where(m => (filter.ProductId == null || m.ProductId == filter.ProductId)
                     && Fuel.LocationTypes.Contains(m.LocationType)
                     && Fuel.ValuedMovementTypes.Contains(m.MovementType)
                     && m.CreatedAt >= from && m.CreatedAt < toExclusive)
            .Select(m => new { m.QuantityChangeBaseUnit, m.UnitCostAtTransaction })
            .ToListAsync();
        // Cost takes the negated quantity change times the unit cost at that movement, so outflows
        // (negative changes) add cost. For example, -500 L at 1.20 gives 600. It sums every valued
        // movement within the period.
        var cogsCost = stockMove.Sum(s => -s.QuantityChangeBaseUnit * s.UnitCostAtTransaction);

        // ---- adjustments ----
        var adjustments = await db.CreditAdjustments.AsNoTracking()
            .Where(a => a.CreatedAt >= from && a.CreatedAt < toExclusive)
            .Select(a => new { a.Kind, a.Amount })
            .ToListAsync();
        // Every credit adjustment created in the period is summed as stored, whatever its kind.
        // The product filter does not apply, so a product-filtered summary still shows the total
        // for all products.
        var adjustmentTotal = adjustments.Sum(a => a.Amount);

        // ---- fuel still on board of open trips ----
        var openTrips = await _fuelTrips.GetOpenTripsAsync();
        // On-board litres come from open trips as the trips service returns them. The date and
        // product filters do not apply here.
        var onBoardByTanker = openTrips
            .GroupBy(t => t.TankerName)
            .Select(g => new FuelNamedQuantityDto(g.Key, g.Sum(t => t.Balances.Sum(b => b.RemainingLiters)), 0m))
            .OrderBy(x => x.Name)
            .ToList();
        // Value on board is remaining litres times each balance's purchase rate, summed per
        // product.
        var onBoardByProduct = openTrips
            .SelectMany(t => t.Balances)
            .GroupBy(b => b.ProductName)
            .Select(g => new FuelNamedQuantityDto(g.Key, g.Sum(b => b.RemainingLiters), g.Sum(b => b.RemainingLiters * b.PurchaseRate)))
            .OrderBy(x => x.Name)
            .ToList();

        // ---- receivable ----
        var customers = await _customers.GetCustomersAsync();
        // Receivable is the current balance of every customer returned, whatever the filter.
        var receivable = customers.Sum(c => c.CurrentBalance);

        // Deliveries that share an invoice each carry that invoice's full amounts, so each
        // invoice is taken once before its amounts are added.
        var invoiced = delivered.Where(d => d.SalesInvoiceId.HasValue).DistinctBy(d => d.SalesInvoiceId).ToList();
        // An in-period delivery brings in the full net of its invoice, even if other deliveries on
        // that invoice fall outside the period.
        var net = invoiced.Sum(d => d.Net);
        // Tax follows the same rule as net: it is taken once per distinct invoice.
        var tax = invoiced.Sum(d => d.Tax);

        // ---- tanker fleet status ----
        var tankerStatuses = await db.FuelTankers.AsNoTracking().Select(t => t.Status).ToListAsync();
        // Fleet counts cover every tanker row, with no date, product or tanker filter. The
        // statuses are fetched once and counted in memory.
        var availableTankers = tankerStatuses.Count(s => s == TankerStatus.Available);
        // Counts only tankers whose status is exactly Loading.
        var loadingTankers = tankerStatuses.Count(s => s == TankerStatus.Loading);
        // Counts only tankers whose status is exactly OnTrip.
        var onTripTankers = tankerStatuses.Count(s => s == TankerStatus.OnTrip);
        // Maintenance and OutOfService are reported together in one count.
        var maintenanceTankers = tankerStatuses.Count(s => s is TankerStatus.Maintenance or TankerStatus.OutOfService);
        // Inactive is counted on its own. A status outside the values tested here would fall into
        // none of the counts.
        var inactiveTankers = tankerStatuses.Count(s => s == TankerStatus.Inactive);

        // ---- loaded volume ----
        var loaded = await db.FuelTripLines.AsNoTracking()
            .Where(l => l.FuelTrip!.LoadedAt >= from && l.FuelTrip.LoadedAt < toExclusive)
            .Where(l => filter.ProductId == null || l.ProductId == filter.ProductId)
            .Select(l => new { l.QuantityLiters, PurchaseRate = l.FuelTrip!.PurchaseRatePerLiter })
            .ToListAsync();
        // Loaded litres include every trip line whose trip was loaded in the period, whatever the
        // trip's status or source. The loading report below is narrower than this.
        var loadedLiters = loaded.Sum(l => l.QuantityLiters);
        // Delivered litres count every delivery in the period, including deliveries with no
        // invoice.
        var deliveredLiters = delivered.Sum(d => d.QuantityLiters);
        // Totalled from the per-product list. Since both lists split the same open-trip balances,
        // the per-tanker list gives the same total.
        var onBoardLiters = onBoardByProduct.Sum(r => r.Liters);
        // Paid is summed once per distinct invoice, matching net and tax.
        var paid = invoiced.Sum(d => d.Paid);

        // The arguments are positional, so their order must match the DTO constructor. The invoice
        // count is the number of distinct invoice ids.
        return new FuelReportSummaryDto(
            loadedLiters,
            deliveredLiters,
            onBoardLiters,
            net,
            tax,
            paid,
            cogsCost,
            adjustmentTotal,
            receivable,
            invoiceIds.Count,
            availableTankers,
            loadingTankers,
            onTripTankers,
            maintenanceTankers,
            inactiveTankers,
            onBoardByTanker,
            onBoardByProduct);
    }

    // ---------------- Tanker utilization ----------------

    public async Task<IReadOnlyList<FuelTankerReportLineDto>> GetTankerUtilizationAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // The tanker filter is not part of the range. It is applied to the tanker list further
        // down.
        var (from, toExclusive) = ResolveRange(filter);

        // Trips of every status loaded in the period are fetched for all tankers. They are
        // narrowed per tanker in memory.
        var trips = await db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= from && t.LoadedAt < toExclusive)
            .Select(t => new { t.Id, t.TankerId })
            .ToListAsync();
        // These ids scope the line and delivery queries. An empty list simply returns no rows.
        var tripIds = trips.Select(t => t.Id).ToList();

        // Every line of the selected trips is read, whatever its product.
        var loads = await db.FuelTripLines.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters })
            .ToListAsync();
        // Deliveries are matched by trip, not by delivery date. A trip loaded in the period
        // therefore counts all of its deliveries, even those made after toExclusive.
        var deliveries = await db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId))
            .Select(d => new { d.FuelTripId, d.QuantityLiters })
            .ToListAsync();
        // The tanker list comes from the tanker service, not from this context. It supplies
        // capacity, status and current litres on board.
        var tankers = await _tankers.GetTankersAsync();

        // Every tanker that passes the filter gets a line, even one with no trips, which shows
        // zeros.
        return tankers.Where(t => filter.TankerId == null || t.Id == filter.TankerId)
            .Select(t =>
            {
                // A hash set makes each Contains check below constant-time, since the load and
                // delivery lists are scanned once per tanker.
                var tripIds2 = trips.Where(x => x.TankerId == t.Id).Select(x => x.Id).ToHashSet();
                // Loads are grouped per trip before averaging, so a trip with several product
                // lines counts as one load. A trip with no lines adds nothing to the average but
                // still counts in tripIds2.Count.
                var tripLoads = loads.Where(l => tripIds2.Contains(l.FuelTripId))
                    .GroupBy(l => l.FuelTripId).Select(g => g.Sum(l => l.QuantityLiters)).ToList();
                // Delivered litres are summed straight across deliveries, with no per-trip
                // grouping.
                var tripDeliveries = deliveries.Where(d => tripIds2.Contains(d.FuelTripId)).Sum(d => d.QuantityLiters);
                // Utilization is the average load per trip as a percentage of tank capacity,
                // rounded to one decimal place. For example, loads of 8,000 and 10,000 L on a
                // 12,000 L tanker give 9,000 / 12,000 = 75.0. It is zero when there are no loads
                // or the capacity is not positive, which avoids dividing by zero.
                var utilization = tripLoads.Count == 0 || t.CapacityLiters <= 0 ? 0m :
                    Math.Round(tripLoads.Average() / t.CapacityLiters * 100m, 1);
                // LitersOnBoard is the tanker's current figure from the service, not a value for
                // the report period.
                return new FuelTankerReportLineDto(
                    t.Id, t.Code, t.Name, t.RegistrationNo, t.Status, t.CapacityLiters,
                    tripIds2.Count, tripLoads.Sum(), tripDeliveries, utilization, t.LitersOnBoard);
            }).ToList();
    }

    // ---------------- Loading Report ----------------

    public async Task<IReadOnlyList<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // The location and product filters are applied as separate Where clauses below.
        var (from, toExclusive) = ResolveRange(filter);

        // Only trips loaded from a godown in a loaded status are counted, so purchases cover stock
        // actually taken on.
        var rows = await db.FuelTripLines
            .Where(l => l.FuelTrip!.SourceLocationType == Fuel.GodownLocation
                     && l.FuelTrip.LoadedAt >= from && l.FuelTrip.LoadedAt < toExclusive
                     && Fuel.LoadedTripStatuses.Contains(l.FuelTrip.Status))
            .Where(l => l.FuelTrip!.SourceLocationId == filter.LocationId || filter.LocationId == null)
            .Where(l => l.ProductId == filter.ProductId || filter.ProductId == null)
            .Select(l => new
            {
                l.FuelTrip!.LoadedAt, l.FuelTrip.TripNo,
                TankerName = l.FuelTrip.Tanker!.Name,
                DriverName = l.FuelTrip.Driver!.Party!.FullName,
                SupplierName = l.FuelTrip.SourceParty!.Name,
                InvoiceNo = l.FuelTrip.SupplierInvoiceNo,
                SupplierInvoiceNo = l.FuelTrip.SupplierInvoiceNo,
                DepotOrderNo = l.FuelTrip.DepotOrderNo,
                ProductName = l.Product!.Name,
                l.QuantityLiters,
                PurchaseRate = l.FuelTrip.PurchaseRatePerLiter,
                l.FuelTrip.Status
            })
            .ToListAsync();

        // Rows are sorted in memory, newest loading first. Amount is litres times the trip's
        // purchase rate, rounded to two decimals.
        return rows.OrderByDescending(r => r.LoadedAt)
            .Select(r => new FuelLoadingReportLineDto(r.LoadedAt, r.TripNo, r.TankerName, r.DriverName, r.SupplierName, r.InvoiceNo, r.SupplierInvoiceNo, r.DepotOrderNo, r.ProductName, r.QuantityLiters, r.PurchaseRate, Math.Round(r.QuantityLiters * r.PurchaseRate, 2), r.Status.ToString()))
            .ToList();
    }

    // ---------------- Party-wise Sales / Purchases ----------------

    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetCustomerSalesAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // Only the date range and the product filter apply here. CustomerId in the filter is not
        // read.
        var (from, toExclusive) = ResolveRange(filter);

        // The customer is taken from the delivery's trip, not from the invoice.
        var deliveryRows = await db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .Where(d => filter.ProductId == null || d.ProductId == filter.ProductId)
            .Select(d => new
            {
                d.FuelTrip!.CustomerId,
                CustomerName = d.FuelTrip.Customer!.FullName,
                ProductName = d.Product!.Name,
                d.QuantityLiters,
                d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m
            })
            .ToListAsync();

        // Within each customer and product group, net is counted once per invoice id. For example,
        // two deliveries on invoice 7 with net 500 add 500, not 1000. Deliveries with no invoice
        // share the null key, so they collapse to one row that adds 0. The count is still the
        // number of deliveries.
        return deliveryRows
            .GroupBy(r => new { r.CustomerId, r.CustomerName, r.ProductName })
            .Select(g => new FuelPartySummaryLineDto(g.Key.CustomerId, g.Key.CustomerName, g.Key.ProductName,
                g.Sum(r => r.QuantityLiters),
                g.DistinctBy(r => r.SalesInvoiceId).Sum(r => r.Net),
                g.Count()))
            .OrderBy(r => r.Name).ThenBy(r => r.ProductName)
            .ToList();
    }

    /// <summary>
    /// Totals purchases per supplier and product, using the same trip filters as the loading
    /// report.
    /// </summary>
    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierPurchaseAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // Trips are placed in the period by their LoadedAt.
        var (from, toExclusive) = ResolveRange(filter);

        // The supplier is the trip's source party. The rate is the trip-level rate per litre,
        // shared by all of that trip's lines.
        var lineRows = await db.FuelTripLines.AsNoTracking()
            .Where(l => l.FuelTrip!.SourceLocationType == Fuel.GodownLocation
                     && l.FuelTrip.LoadedAt >= from && l.FuelTrip.LoadedAt < toExclusive
                     && Fuel.LoadedTripStatuses.Contains(l.FuelTrip.Status))
            .Where(l => l.FuelTrip!.SourceLocationId == filter.LocationId || filter.LocationId == null)
            .Where(l => l.ProductId == filter.ProductId || filter.ProductId == null)
            .Select(l => new
            {
                SupplierId = l.FuelTrip!.SourcePartyId,
                SupplierName = l.FuelTrip.SourceParty!.Name,
                ProductName = l.Product!.Name,
                l.QuantityLiters,
                PurchaseRate = l.FuelTrip.PurchaseRatePerLiter,
                l.FuelTripId
            })
            .ToListAsync();

        // The amount is summed over the group and rounded once, not line by line. The count is of
        // distinct trips, so one trip with two lines of the same product counts as 1.
        return lineRows
            .GroupBy(r => new { r.SupplierId, r.SupplierName, r.ProductName })
            .Select(g => new FuelPartySummaryLineDto(g.Key.SupplierId, g.Key.SupplierName, g.Key.ProductName,
                g.Sum(r => r.QuantityLiters),
                Math.Round(g.Sum(r => r.QuantityLiters * r.PurchaseRate), 2),
                g.Select(r => r.FuelTripId).Distinct().Count()))
            .OrderBy(r => r.Name).ThenBy(r => r.ProductName)
            .ToList();
    }

    // ---------------- Trip helpers ----------------

    private async Task<Dictionary<int, decimal>> LoadStockCostByTripAsync(List<int> tripIds)
    {
        // This helper opens its own context, separate from the caller's.
        await using var db = Db.Create();

        // Only movements whose reference is a fuel trip in the list, and whose type is valued,
        // contribute to the cost.
        var costRows = await db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == SourceType.FuelTrip && tripIds.Contains(m.ReferenceId)
                     && Fuel.ValuedMovementTypes.Contains(m.MovementType))
            .Select(m => new { m.ReferenceId, m.QuantityChangeBaseUnit, m.UnitCostAtTransaction })
            .ToListAsync();

        // Cost per trip uses the same sign rule as the summary: outflow quantity times unit cost.
        // Trips with no valued movement get no key, and callers must fall back to zero.
        return costRows
            .GroupBy(r => r.ReferenceId)
            .ToDictionary(g => g.Key, g => g.Sum(r => -r.QuantityChangeBaseUnit * r.UnitCostAtTransaction));
    }

    /// <summary>
    /// For each credit adjustment on the given trips, returns its own Amount and, as Posted, the
    /// debit total of its journal entry. Callers choose which of the two to report.
    /// </summary>
    private async Task<List<(int Id, int FuelTripId, DateTime CreatedAt, FuelAdjustmentKind Kind, decimal Amount, decimal Posted)>> LoadTripAdjustmentsAsync(List<int> tripIds)
    {
        // This helper opens its own context, separate from the caller's.
        await using var db = Db.Create();

        // Adjustments are selected by trip only, with no date range. Every adjustment ever made on
        // those trips is included.
        var adjustmentRows = await db.CreditAdjustments.AsNoTracking()
            .Where(a => tripIds.Contains(a.FuelTripId))
            .Select(a => new { a.Id, a.FuelTripId, a.CreatedAt, a.Kind, a.Amount, a.JournalEntryId })
            .ToListAsync();
        // Distinct journal ids keep the Contains list short when several adjustments share an
        // entry.
        var journalIds = adjustmentRows.Where(r => r.JournalEntryId.HasValue).Select(r => r.JournalEntryId!.Value).Distinct().ToList();

        // Only the debit side of each journal line is read.
        var journalLines = await db.JournalEntryLines.AsNoTracking()
            .Where(l => journalIds.Contains(l.JournalEntryId))
            .Select(l => new { l.JournalEntryId, l.DebitAmount })
            .ToListAsync();
        // Debits are summed per journal entry. For example, lines of 250 and 0 give 250.
        var postedByJournal = journalLines
            .GroupBy(l => l.JournalEntryId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.DebitAmount));

        // Posted is 0 when an adjustment has no journal entry or its entry has no lines.
        // Adjustments that share an entry each receive that entry's full debit total.
        return adjustmentRows
            .Select(r => (r.Id, r.FuelTripId, r.CreatedAt, r.Kind, r.Amount,
                r.JournalEntryId.HasValue && postedByJournal.TryGetValue(r.JournalEntryId.Value, out var posted) ? posted : 0m))
            .ToList();
    }

    // ---------------- Trip Utilization ----------------

    public async Task<IReadOnlyList<FuelTripUtilizationLineDto>> GetTripUtilizationAsync(FuelReportFilterDto filter, int? tripIdScope = null)
    {
        // A non-null tripIdScope narrows the result to that single trip, which must still fall
        // within the date range.
        await using var db = Db.Create();
        // The date range applies to the trip's LoadedAt.
        var (from, toExclusive) = ResolveRange(filter);

        // A missing tanker or driver is shown as "—" rather than as null.
        var trips = await db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= from && t.LoadedAt < toExclusive)
            .Where(t => tripIdScope == null || t.Id == tripIdScope)
            .Where(t => filter.TankerId == null || t.TankerId == filter.TankerId)
            .Select(t => new
            {
                t.Id, t.TripNo, t.LoadedAt,
                TankerName = t.Tanker != null ? t.Tanker.Name : "—",
                DriverName = t.Driver != null ? t.Driver.Party!.FullName : "—",
                t.Status
            })
            .ToListAsync();
        // Returns early when no trip matches, so no empty Contains queries are sent.
        if (trips.Count == 0) return Array.Empty<FuelTripUtilizationLineDto>();

        // The same id list feeds both helpers and the two queries below.
        var tripIds = trips.Select(t => t.Id).ToList();
        // Trips with no valued movements get no key here. The lookup further down falls back to 0.
        var costByTrip = await LoadStockCostByTripAsync(tripIds);
        // Adjustments are loaded in a separate context and matched to trips in memory.
        var adjustments = await LoadTripAdjustmentsAsync(tripIds);

        // Deliveries are matched by trip, not by delivery date, so each trip reports all of its
        // deliveries.
        var deliveryRows = await db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId))
            .Select(d => new
            {
                d.FuelTripId, d.QuantityLiters, d.SalesInvoiceId,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m,
                Tax = d.SalesInvoice != null ? d.SalesInvoice.TaxAmount : 0m
            })
            .ToListAsync();

        // The purchase rate is read from the trip, so every line of a trip uses the same rate.
        var lineRows = await db.FuelTripLines.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters, PurchaseRate = l.FuelTrip!.PurchaseRatePerLiter })
            .ToListAsync();

        // Trips are listed newest loading first.
        return trips.OrderByDescending(t => t.LoadedAt)
            .Select(t =>
            {
                // This filters the full delivery list once per trip, so the work grows with trips
                // times deliveries.
                var delivered = deliveryRows.Where(d => d.FuelTripId == t.Id).ToList();
                // Each invoice is kept once per trip. Deliveries without an invoice are excluded
                // before deduplication.
                var invoiced = delivered.Where(d => d.SalesInvoiceId.HasValue).DistinctBy(d => d.SalesInvoiceId).ToList();
                // These are the trip's lines, used for litres loaded and for purchase cost.
                var loaded = lineRows.Where(l => l.FuelTripId == t.Id).ToList();
                // Both the raw amounts and the posted amounts of these adjustments are reported.
                var tripAdjustments = adjustments.Where(a => a.FuelTripId == t.Id).ToList();
                // Revenue is net minus tax per distinct invoice. For example, net 1180 with tax
                // 180 gives 1000. Purchase cost is litres times the trip rate, rounded to 2
                // places. Stock cost is the valued movement total, or 0.
                return new FuelTripUtilizationLineDto(
                    t.Id, t.TripNo, t.LoadedAt, t.TankerName, t.DriverName, t.Status,
                    invoiced.Sum(d => d.Net - d.Tax),
                    invoiced.Count,
                    tripAdjustments.Sum(a => a.Posted),
                    delivered.Sum(d => d.QuantityLiters),
                    loaded.Sum(l => l.QuantityLiters),
                    tripAdjustments.Sum(a => a.Amount),
                    Math.Round(loaded.Sum(l => l.QuantityLiters * l.PurchaseRate), 2),
                    costByTrip.TryGetValue(t.Id, out var cost) ? cost : 0m);
            }).ToList();
    }

    // ---------------- Driver performance ----------------

    public async Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // Only the date range is used. The tanker, product and customer filters are not read.
        var (from, toExclusive) = ResolveRange(filter);

        // Trips of every status loaded in the period are included.
        var trips = await db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= from && t.LoadedAt < toExclusive)
            .Select(t => new { t.Id, t.DriverEmployeeId, DriverName = t.Driver != null ? t.Driver.Party!.FullName : "—" })
            .ToListAsync();
        // These ids scope the load, delivery and adjustment reads.
        var tripIds = trips.Select(t => t.Id).ToList();

        // Every line of these trips is read, across all products.
        var loads = await db.FuelTripLines.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters })
            .ToListAsync();
        // Deliveries are matched by trip, not by delivery date.
        var deliveries = await db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId))
            .Select(d => new { d.FuelTripId, d.QuantityLiters, d.SalesInvoiceId, Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m })
            .ToListAsync();
        // The adjustments are read in the helper's own context.
        var adjustments = await LoadTripAdjustmentsAsync(tripIds);

        // Trips without a driver are grouped under the "—" name with a null id.
        return trips.GroupBy(t => new { t.DriverEmployeeId, t.DriverName })
            .Select(g =>
            {
                // The group's trip ids, used to pick out that driver's loads, deliveries and
                // adjustments.
                var tripIds2 = g.Select(t => t.Id).ToHashSet();
                // Loaded litres are summed across every product the driver's trips carried.
                var loaded = loads.Where(l => tripIds2.Contains(l.FuelTripId)).Sum(l => l.QuantityLiters);
                // This uses each adjustment's own Amount, not the posted journal total.
                var adjusted = adjustments.Where(a => tripIds2.Contains(a.FuelTripId)).Sum(a => a.Amount);
                // Materialised once, because it is read twice below.
                var delivered = deliveries.Where(d => tripIds2.Contains(d.FuelTripId)).ToList();
                // Net is counted once per invoice id. Deliveries with no invoice collapse to one
                // row that adds 0.
                return new FuelDriverPerformanceLineDto(
                    g.Key.DriverEmployeeId, g.Key.DriverName,
                    tripIds2.Count, loaded,
                    delivered.Sum(d => d.QuantityLiters),
                    delivered.DistinctBy(d => d.SalesInvoiceId).Sum(d => d.Net),
                    adjusted);
            })
            .OrderByDescending(r => r.LitersDelivered)
            .ToList();
    }

    // ---------------- Product-wise Summary ----------------

    public async Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // Loads are dated by trip LoadedAt and deliveries by DeliveredAt.
        var (from, toExclusive) = ResolveRange(filter);

        // Loads of every product are fetched. Only products in the list below are reported.
        var loadedRows = await db.FuelTripLines.AsNoTracking()
            .Where(l => l.FuelTrip!.LoadedAt >= from && l.FuelTrip.LoadedAt < toExclusive)
            .Select(l => new { l.ProductId, l.QuantityLiters, PurchaseRate = l.FuelTrip!.PurchaseRatePerLiter })
            .ToListAsync();
        // A lookup returns an empty sequence for a missing key, so products with no movement show
        // zeros rather than throwing.
        var loadedByProduct = loadedRows.ToLookup(l => l.ProductId);

        // Every delivery in the period is fetched, with its invoice net or 0.
        var deliveredRows = await db.FuelDeliveries.AsNoTracking()
            .Where(d => d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .Select(d => new { d.ProductId, d.QuantityLiters, d.SalesInvoiceId, Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m })
            .ToListAsync();
        // Same lookup pattern as for loads, keyed by product id.
        var deliveredByProduct = deliveredRows.ToLookup(d => d.ProductId);

        // Only fuel products that are not deleted are listed. Loads or deliveries of any other
        // product id are left out.
        var products = await db.Products.AsNoTracking()
            .Where(p => p.Kind == ProductKind.FuelProduct && !p.IsDeleted && (p.Id == filter.ProductId || filter.ProductId == null))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        // One line is produced per listed fuel product, even if it had no loads or deliveries in
        // the period.
        return products.Select(p =>
            {
                // A product with no loads gets an empty sequence here, so its sums are 0.
                var loaded = loadedByProduct[p.Key];
                // A product with no deliveries gets an empty sequence here, so its sums are 0.
                var delivered = deliveredByProduct[p.Key];
                // Cost is rounded to 2 places. Revenue is net counted once per invoice id among
                // this product's deliveries.
                return new FuelProductSummaryLineDto(
                    p.Key, p.Value,
                    loaded.Sum(l => l.QuantityLiters),
                    Math.Round(loaded.Sum(l => l.QuantityLiters * l.PurchaseRate), 2),
                    delivered.Sum(d => d.QuantityLiters),
                    delivered.DistinctBy(d => d.SalesInvoiceId).Sum(d => d.Net));
            })
            .OrderBy(x => x.ProductName)
            .ToList();
    }

    // ---------------- Customer balances ----------------

    public async Task<IReadOnlyList<FuelCustomerBalanceLineDto>> GetFuelCustomerOutstandingAsync(FuelReportFilterDto filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();
        // The range limits only the litres and net figures, not which customers appear.
        var (from, toExclusive) = ResolveRange(filter);

        // The last delivery date is taken over all time, regardless of the date filter.
        var deliveryDates = await db.FuelDeliveries.AsNoTracking()
            .Select(d => new { d.FuelTrip!.CustomerId, d.DeliveredAt })
            .ToListAsync();
        // Each customer's latest delivery date, kept for the lookup below.
        var lastDelivery = deliveryDates
            .GroupBy(d => d.CustomerId)
            .Select(g => new { CustomerId = g.Key, LastDeliveredAt = g.Max(d => d.DeliveredAt) })
            .ToDictionary(a => a.CustomerId);

        // Only customers with a non-zero current balance are listed. The name order set here is
        // kept in the output.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.CurrentBalance != 0)
            .Where(c => filter.CustomerId == null || c.Id == filter.CustomerId)
            .OrderBy(c => c.FullName)
            .Select(c => new { c.Id, c.FullName, c.CurrentBalance })
            .ToListAsync();
        // These ids limit the sales query to the listed customers.
        var customerIds = customers.Select(c => c.Id).ToList();

        // In-period deliveries for these customers, with their invoice net or 0.
        var sales = await db.FuelDeliveries.AsNoTracking()
            .Where(d => customerIds.Contains(d.FuelTrip!.CustomerId) && d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .Select(d => new { d.FuelTrip!.CustomerId, d.QuantityLiters, d.SalesInvoiceId, Net = d.SalesInvoice != null ? d.SalesInvoice.NetAmount : 0m })
            .ToListAsync();

        // Select keeps the database's name order.
        return customers.Select(c =>
        {
            // This scans all sales once per customer.
            var rows = sales.Where(x => x.CustomerId == c.Id).ToList();
            // The last delivery date is null for a customer who has never had a delivery. Net is
            // counted once per invoice id.
            return new FuelCustomerBalanceLineDto(
                c.Id, c.FullName, c.CurrentBalance,
                lastDelivery.TryGetValue(c.Id, out var last) ? last.LastDeliveredAt : (DateTime?)null,
                rows.Sum(x => x.QuantityLiters),
                rows.DistinctBy(x => x.SalesInvoiceId).Sum(x => x.Net));
        }).ToList();
    }

    // ---------------- Station Balance ----------------

    public async Task<IReadOnlyList<FuelStationBalanceLineDto>> GetStationBalanceAsync(int locationId, FuelReportFilterDto? filter)
    {
        // The context is scoped to this call.
        await using var db = Db.Create();

        // Stock rows for the location are keyed by product. ToDictionaryAsync throws if two rows
        // share a product id.
        var stock = await db.FuelStocks.AsNoTracking()
            .Where(s => s.LocationId == locationId)
            .Select(s => new { s.ProductId, s.QuantityOnHand })
            .ToDictionaryAsync(r => r.ProductId, r => r.QuantityOnHand);

        // Only fuel products that are not deleted are listed. Stock held for any other product is
        // not shown.
        var productNames = await db.Products.AsNoTracking().Where(p => p.Kind == ProductKind.FuelProduct && !p.IsDeleted)
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name);

        // Products with no stock row count as zero and are then dropped, as are zero balances. The
        // filter argument is not read.
        return productNames.Select(p => new FuelStationBalanceLineDto(p.Key, p.Value, stock.TryGetValue(p.Key, out var on) ? on : 0))
            .Where(r => r.Balance != 0)
            .ToList();
    }

    // ---------------- Shared helpers ----------------

    private static DateTime Local(DateTime utc) => utc.ToLocalTime();

    /// <summary>
    /// Turns the filter's optional dates into a half-open DateTime range. Both bounds come from
    /// DateOnly values, so they carry no time zone and are compared with stored values as they are.
    /// </summary>
    private (DateTime from, DateTime toExclusive) ResolveRange(FuelReportFilterDto filter)
    {
        // Open bounds stand in for a missing date. From sits one minute above DateTime.MinValue
        // and To is DateTime.MaxValue, so every row passes the half-open test "x >= from && x <
        // toExclusive". A given ToDate becomes the next midnight, so ToDate 2024-03-31 gives
        // toExclusive 2024-04-01 00:00 and includes the whole last day.
        var from = filter.FromDate == null ? DateTime.MinValue.AddMinutes(1) : filter.FromDate.Value.ToDateTime(TimeOnly.MinValue);
        // Only a missing ToDate yields DateTime.MaxValue. A ToDate of DateOnly.MaxValue would
        // overflow in AddDays(1) and throw ArgumentOutOfRangeException.
        var toExclusive = filter.ToDate == null ? DateTime.MaxValue : filter.ToDate.Value.ToDateTime(TimeOnly.MinValue).AddDays(1);
        // from is never later than toExclusive only if FromDate is not after ToDate. An inverted
        // filter gives an empty range rather than an error.
        return (from, toExclusive);
    }
}
