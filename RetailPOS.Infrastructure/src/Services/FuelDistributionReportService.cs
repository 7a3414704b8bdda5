using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    private readonly RetailPosDbContext _db;
    private readonly IFuelDistributionService _fuel;
    private readonly ICustomerService _customers;
    private readonly ISupplierService _suppliers;
    private readonly IStockService _stock;

    /// <summary>The idle-trip threshold: a trip loaded this many days ago with fuel
    /// still on board counts as a long trip.</summary>
    public const int LongTripDays = 3;

    public FuelDistributionReportService(
        RetailPosDbContext db, IFuelDistributionService fuel, ICustomerService customers,
        ISupplierService suppliers, IStockService stock)
    {
        _db = db;
        _fuel = fuel;
        _customers = customers;
        _suppliers = suppliers;
        _stock = stock;
    }

    /// <summary>
    /// Both branches give the same half-open range, start of FromDate up to midnight after ToDate.
    /// From day D to day D+2 covers [D 00:00, D+3 00:00), so a same-day filter still spans one full
    /// day.
    /// </summary>
    private static (DateTime From, DateTime To) Range(FuelReportFilterDto f) =>
        (f.FromDate.Date, f.FromDate.Date == f.ToDate.Date ? f.ToDate.Date.AddDays(1) : f.ToDate.Date.AddDays(1));

    private IQueryable<FuelTrip> TripsIn(FuelReportFilterDto f)
    {
        var (from, to) = Range(f);
        // Cancelled trips never happened - left out.
        var q = _db.FuelTrips.AsNoTracking()
            .Where(t => t.LoadedAt >= from && t.LoadedAt < to && t.Status != FuelTripStatus.Cancelled);
        if (f.TankerId is { } tankerId) q = q.Where(t => t.TankerId == tankerId);
        if (f.DriverEmployeeId is { } driverId) q = q.Where(t => t.DriverEmployeeId == driverId);
        if (f.SupplierId is { } supplierId) q = q.Where(t => t.SupplierId == supplierId);
        if (!string.IsNullOrWhiteSpace(f.TripStatus) &&
            System.Enum.TryParse<FuelTripStatus>(f.TripStatus, out var status))
            q = q.Where(t => t.Status == status);
        return q;
    }

    private IQueryable<FuelDelivery> ConfirmedDeliveriesIn(FuelReportFilterDto f)
    {
        var (from, to) = Range(f);
        var q = _db.FuelDeliveries.AsNoTracking()
            .Where(d => d.Status == FuelDeliveryStatus.Confirmed && d.DeliveredAt >= from && d.DeliveredAt < to);
        if (f.ProductId is { } productId) q = q.Where(d => d.ProductId == productId);
        if (f.CustomerId is { } customerId) q = q.Where(d => d.CustomerId == customerId);
        if (f.TankerId is { } tankerId) q = q.Where(d => d.FuelTrip.TankerId == tankerId);
        if (f.DriverEmployeeId is { } driverId) q = q.Where(d => d.FuelTrip.DriverEmployeeId == driverId);
        if (f.SupplierId is { } supplierId) q = q.Where(d => d.FuelTrip.SupplierId == supplierId);
        if (!string.IsNullOrWhiteSpace(f.TripStatus) &&
            System.Enum.TryParse<FuelTripStatus>(f.TripStatus, out var status))
            q = q.Where(d => d.FuelTrip.Status == status);
        return q;
    }

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>
    /// Trips loaded, confirmed deliveries with their liters and revenue, profitable
    /// deliveries, and the idle trips with the fuel still on board.
    /// </summary>
    public async Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var deliveries = await ConfirmedDeliveriesIn(filter).ToListAsync(ct);
        // Trips are counted by LoadedAt, while the deliveries above are selected by DeliveredAt.
        // The two counts can therefore cover different trips.
        var loadedTrips = await TripsIn(filter).CountAsync(ct);

        // The idle section is its own question - still aboard, loaded long enough ago - asked separately.
        var now = DateTime.Now;
        var idle = await IdleTripsAsync(now, ct);

        // Cost of the load a delivery came out of.
        var costOfSales = await CostOfSalesByInvoiceAsync(deliveries.Select(d => d.FuelTripId).Distinct().ToList(), ct);

        return new FuelDashboardDto(
            loadedTrips,
            deliveries.Count,
            deliveries.Sum(d => d.QuantityLiters),
            deliveries.Sum(d => d.LineTotal),
            // A line profits against the cost of the load the fuel came out of; a delivery
            // with no known cost still counts.
            deliveries.Count(d => d.LineTotal - d.QuantityLiters * costOfSales.GetValueOrDefault(d.FuelTripId) > 0m),
            idle.Count,
            idle.Sum(t => t.RemainingLiters));
    }
#endif

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>
    /// One cost per liter per key, taken from the first load (id order) of the product's cost price.
    /// </summary>
    private async Task<Dictionary<int, decimal>> CostOfSalesByInvoiceAsync(IReadOnlyCollection<int> invoiceIds, CancellationToken ct)
    {
        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => invoiceIds.Contains(l.PurchaseInvoiceId))
            .OrderBy(l => l.Id)
            .Select(l => new { l.PurchaseInvoiceId, l.Product.CostPrice })
            .ToListAsync(ct);
        // Keeps one cost per key, from the lowest-id load row. Keys without a load are absent, so
        // callers reading with GetValueOrDefault get a cost of 0. With a cost of 0, any delivery
        // with a positive LineTotal counts as profitable.
        return loads.GroupBy(l => l.PurchaseInvoiceId).ToDictionary(g => g.Key, g => g.First().CostPrice);
    }
#endif

    /// <summary>
    /// Approved adjustment rows. They carry no date of their own - the trip's load date is used.
    /// </summary>
    private async Task<List<(int TripId, int ProductId, DateTime Occurred, FuelAdjustmentKind Kind, decimal Liters, decimal Cost)>> PostedQuantityAdjustmentsAsync(
        IQueryable<FuelTripAdjustment> source, CancellationToken ct)
    {
        // Cost is NULL until approval; treated as zero.
        var rows = await source
            .Where(a => a.Status == FuelAdjustmentStatus.Approved)
            .Select(a => new
            {
                a.FuelTripId, a.ProductId, Occurred = a.FuelTrip!.LoadedAt,
                a.Kind, Liters = a.QuantityLiters,
                Cost = a.QuantityLiters * a.FuelTrip.Loads.Where(l => l.ProductId == a.ProductId).Select(l => (decimal?)l.PurchaseRate).FirstOrDefault()
            })
            .ToListAsync(ct);
        // A NULL cost becomes 0 here, so sums over Cost never see a null.
        return rows.Select(a => (a.FuelTripId, a.ProductId, a.Occurred, a.Kind, a.Liters, a.Cost ?? 0m)).ToList();
    }

    /// <summary>
    /// Whatever Kind the value carries, it is treated as UTC before being converted to local time.
    /// </summary>
    private static DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>
    /// Per trip: cost, sales and profit. What was bought is the trip's loads at product cost,
    /// what was sold is its confirmed deliveries, adjusted by approved shortage and excess.
    /// </summary>
    public async Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitabilityAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await TripsIn(filter)
            .Select(t => new { t.Id, t.TripNo, t.CreatedAt, t.LoadedAt, t.UnloadedAt, t.Status,
                t.TankerId, t.Tanker.Name, DriverName = t.DriverEmployee.Name,
                FromDate = filter.FromDate.Date, ToDate = filter.ToDate.Date })
            .ToListAsync(ct);
        if (trips.Count == 0) return System.Array.Empty<FuelTripProfitLineDto>();
        var tripIds = trips.Select(t => t.Id).ToList();

        // Quantity loaded and its cost at the product's cost price.
        var purchasedByTrip = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .GroupBy(l => l.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(l => l.QuantityLiters),
                                               Cost = g.Sum(l => l.QuantityLiters * l.Product.CostPrice) })
            .ToDictionaryAsync(x => x.TripId, ct);

        // Confirmed deliveries per trip: liters delivered and revenue.
        var sold = await ConfirmedDeliveriesIn(filter)
            .GroupBy(d => d.FuelTripId)
            .Select(g => new { TripId = g.Key,
                Delivered = g.Where(d => d.Status != FuelDeliveryStatus.Cancelled).Sum(d => d.QuantityLiters),
                Revenue = g.Where(d => d.Status == FuelDeliveryStatus.Confirmed).Sum(d => d.LineTotal) })
            .ToDictionaryAsync(x => x.TripId, ct);

        // Adjustments carry no date of their own - the trip does - so they are trimmed to the
        // report's date range here.
        var from = filter.FromDate.Date;
        var toExclusive = filter.FromDate.Date == filter.ToDate.Date ? filter.ToDate.Date.AddDays(1) : filter.ToDate.Date.AddDays(1);
        var adjustments = (await PostedQuantityAdjustmentsAsync(
                _db.FuelTripAdjustments.Where(a => tripIds.Contains(a.FuelTripId)), ct))
            .Where(a => a.Occurred >= from && a.Occurred < toExclusive)
            .GroupBy(a => a.TripId)
            .Select(g => new
            {
                TripId = g.Key,
                Shortage = g.Where(a => a.Kind == FuelAdjustmentKind.Shortage).Sum(a => a.Liters),
                Excess = g.Where(a => a.Kind == FuelAdjustmentKind.Excess).Sum(a => a.Liters),
                AdjustmentCost = g.Sum(a => a.Cost)
            })
            .ToDictionary(a => a.TripId);

        var now = DateTime.Now;
        return trips.Select(t =>
        {
            // Ends at the unload time. If there is none, it ends at the load time when that is
            // already past, and otherwise it is null. Days are whole days, truncated and never
            // negative: an unload 3.6 days after loading counts as 3.
            var dailyLog = t.UnloadedAt ?? (t.LoadedAt < now ? t.LoadedAt : (DateTime?)null);
            var days = dailyLog is { } until ? Math.Max(0, (int)(until - t.LoadedAt).TotalDays) : 0;
            var quantityIn = purchasedByTrip.GetValueOrDefault(t.Id);
            var purchased = quantityIn?.Liters ?? 0m;
            var cost = quantityIn?.Cost ?? 0m;
            sold.TryGetValue(t.Id, out var soldRow);
            adjustments.TryGetValue(t.Id, out var adj);
            var revenue = soldRow?.Revenue ?? 0m;
            var soldQty = soldRow?.Delivered ?? 0m;
            var shortage = adj?.Shortage ?? 0m;
            var excess = adj?.Excess ?? 0m;
            var adjCost = adj?.AdjustmentCost ?? 0m;
            // On hand equals loaded less sold less shortage plus excess. With 10,000 loaded, 8,000
            // sold, 150 short and 50 excess, that leaves 1,900.
            var stillOnHand = purchased - soldQty - shortage + excess;
            // Cost per liter is the load cost over the liters loaded, and zero when nothing was
            // loaded so there is no division by zero. For example, 10,000 L costing 9,000 gives
            // 0.9 per liter, and 8,000 L sold gives 7,200.
            var costOfSales = soldQty * (purchased == 0 ? 0 : cost / purchased) + (shortage - adj?.Shortage ?? 0m) * (purchased == 0 ? 0 : cost / purchased);
            // Cost of sales is only subtracted when the trip has loads with positive liters.
            // Otherwise profit equals revenue.
            var profit = revenue - (quantityIn is not null && quantityIn.Liters > 0
                ? costOfSales : 0m);
            // Idle means completed, fuel still on board, and at least LongTripDays between load
            // and the log time above.
            var isIdle = t.Status == FuelTripStatus.Completed && stillOnHand > 0 && days >= LongTripDays;
            var idleCost = isIdle ? stillOnHand * adjCost : (decimal?)null;
            return new FuelTripProfitLineDto(t.Id, t.TripNo, t.Name, t.DriverName, t.CreatedAt, dailyLog, t.Status,
                purchased, soldQty, stillOnHand, shortage, excess, cost, revenue, profit, isIdle, days, idleCost);
        }).ToList();
    }
#endif

#if LEGACY_DUPLICATE // other version (trip checkpoints); FuelDistributionReportService.DriverPerformance.cs is built
    /// <summary>Trips and fuel each driver moved, plus the anomalies the module already
    /// records - shortage, gap, dipstick checks that disagree with what was pumped.</summary>
    public async Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // Pumped pairs every checked load-time checkpoint of the trip's tank with every checked
        // unload-time checkpoint, using an always-true join key. Only the first pair is used. When
        // there is no qualifying pair, or the trip is not Completed, or it has no tank, the value
        // is 0.
        var trips = await TripsIn(filter)
            .Where(t => t.DriverEmployeeId != null)
            .Select(t => new
            {
                t.Id,
                t.DriverEmployeeId,
                Driver = t.DriverEmployee.Name,
                // Fuel pumped on a completed trip, from the checked load and unload
                // checkpoint readings of its tank.
                Pumped = t.Status != FuelTripStatus.Completed || t.FuelTankId == null
                    ? 0m
                    : t.Checkpoints.Where(c => c.At == t.LoadedAt && c.FuelTankId == t.FuelTankId.Value)
                          .Select(c => new { c.TotalizerReading, c.LooseMeasurement, c.Status })
                          .Join(t.Checkpoints.Where(c => c.At == t.UnloadedAt && c.FuelTankId == t.FuelTankId.Value)
                                    .Select(c => new { c.TotalizerReading, c.LooseMeasurement, c.Status }),
                                o => true, x => true, (op, xp) => new { op, xp })
                          .Where(x => x.op.Status == FuelCheckpointStatus.Checked
                                      && x.xp.Status == FuelCheckpointStatus.Checked
                                      && x.op.TotalizerReading != null && x.xp.TotalizerReading != null)
                          .Select(x => (decimal?)(x.op.TotalizerReading +
                                        ((x.xp.LooseMeasurement ?? 0m) - (x.op.LooseMeasurement ?? 0m)) -
                                        x.xp.TotalizerReading))
                          .FirstOrDefault() ?? 0m,
                ShortageCount = t.Adjustments.Count(a => a.Kind == FuelAdjustmentKind.Shortage
                                                         && a.Status == FuelAdjustmentStatus.Approved),
                GapCount = t.Adjustments.Count(a => a.Kind == FuelAdjustmentKind.Gap),
                // Checkpoint Difference = Expected - Actual, so a positive value marks a
                // short-counted dipstick check; any difference in either direction marks a
                // liters mismatch.
                DipPoursCheckedCount = t.Checkpoints.Count(c => c.Difference > 0),
                DipPoursShortCount = t.Checkpoints.Count(c => c.Difference != null && c.Difference != 0)
            })
            .ToListAsync(ct);
        if (trips.Count == 0) return System.Array.Empty<FuelDriverPerformanceLineDto>();

        // The filter above excluded trips without a driver, so DriverEmployeeId is non-null here.
        // Drivers are grouped by id and name together, which means a renamed driver would split
        // into two rows.
        return trips.GroupBy(t => new { t.DriverEmployeeId, t.Driver })
            .Select(g => new FuelDriverPerformanceLineDto(
                g.Key.DriverEmployeeId!.Value, g.Key.Driver,
                g.Count(), g.Sum(x => x.Pumped),
                g.Sum(x => x.ShortageCount), g.Sum(x => x.GapCount),
                g.Sum(x => x.DipPoursCheckedCount), g.Sum(x => x.DipPoursShortCount)))
            .OrderByDescending(l => l.LitersPumped)
            .ToList();
    }
#endif

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>Product movement - loaded vs. sold vs. shortage/excess. One row per product
    /// that actually moved anything in the period, with the product's cost price.</summary>
    public async Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await TripsIn(filter)
            .Select(t => new { t.Id, t.ProductId, ProductName = t.Product.Name, Price = t.Product.CostPrice })
            .ToListAsync(ct);
        if (trips.Count == 0) return Array.Empty<FuelProductSummaryLineDto>();
        var tripIds = trips.Select(t => t.Id).ToList();

        var loadedByTrip = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .GroupBy(l => l.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(l => l.QuantityLiters) })
            .ToDictionaryAsync(x => x.TripId, x => x.Liters, ct);
        var soldByTrip = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Confirmed)
            .GroupBy(d => d.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(d => d.QuantityLiters), Value = g.Sum(d => d.LineTotal) })
            .ToDictionaryAsync(x => x.TripId, ct);

        var adjustments = await PostedQuantityAdjustmentsAsync(
            _db.FuelTripAdjustments.Where(a => tripIds.Contains(a.FuelTripId)), ct);

        // Grouping by id, name and cost price gives one row per product. Rows where every movement
        // is zero are dropped. Here the on-hand figure is loaded less sold, without shortage or
        // excess.
        return trips.GroupBy(t => new { t.ProductId, t.ProductName, t.Price })
            .Select(g =>
            {
                // A trip with no load or no confirmed delivery contributes 0 through
                // GetValueOrDefault.
                var loaded = g.Sum(t => loadedByTrip.GetValueOrDefault(t.Id));
                var sold = g.Sum(t => soldByTrip.GetValueOrDefault(t.Id)?.Liters ?? 0m);
                var revenue = g.Sum(t => soldByTrip.GetValueOrDefault(t.Id)?.Value ?? 0m);
                var ids = new HashSet<int>(g.Select(t => t.Id));
                var shortage = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Shortage && ids.Contains(a.TripId)).Sum(a => a.Liters);
                var excess = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Excess && ids.Contains(a.TripId)).Sum(a => a.Liters);
                return new FuelProductSummaryLineDto(g.Key.ProductId, g.Key.ProductName,
                    loaded, sold, shortage, excess, loaded - sold, revenue, g.Key.Price);
            })
            .Where(l => l.LiftedLiters != 0 || l.SoldLiters != 0 || l.ShortageLiters != 0 || l.ExcessLiters != 0)
            .OrderBy(l => l.ProductName)
            .ToList();
    }
#endif

    /// <summary>Loaded, sold, shortage, excess and on-hand liters per tanker - one row per tanker.</summary>
    public async Task<IReadOnlyList<FuelTankerReportLineDto>> GetTankerReportAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await TripsIn(filter)
            .Select(t => new { t.Id, t.TankerId, t.Tanker.Name })
            .ToListAsync(ct);
        if (trips.Count == 0) return Array.Empty<FuelTankerReportLineDto>();
        var tripIds = trips.Select(t => t.Id).ToList();

        var loadedByTrip = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .GroupBy(l => l.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(l => l.QuantityLiters) })
            .ToDictionaryAsync(x => x.TripId, x => x.Liters, ct);

        // Confirmed deliveries only; a Draft never touched the stock.
        var soldByTrip = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Confirmed)
            .GroupBy(d => d.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(d => d.QuantityLiters) })
            .ToDictionaryAsync(x => x.TripId, x => x.Liters, ct);

        var adjustments = await PostedQuantityAdjustmentsAsync(
            _db.FuelTripAdjustments.Where(a => tripIds.Contains(a.FuelTripId)), ct);
        var tankerIds = trips.Select(t => t.TankerId).Distinct().ToList();
        var tankers = await _db.Tankers.AsNoTracking().Where(t => tankerIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);

        return trips.GroupBy(t => new { t.TankerId, t.Name })
            .Select(g =>
            {
                var tripIdSet = new HashSet<int>(g.Select(t => t.Id));
                var loaded = g.Sum(t => loadedByTrip.GetValueOrDefault(t.Id));
                var sold = g.Sum(t => soldByTrip.GetValueOrDefault(t.Id));
                var shortageRows = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Shortage && tripIdSet.Contains(a.TripId)).ToList();
                var shortage = shortageRows.Sum(a => a.Liters);
                var excess = adjustments.Where(a => a.Kind == FuelAdjustmentKind.Excess && tripIdSet.Contains(a.TripId)).Sum(a => a.Liters);
                var onHand = loaded - sold - shortage + excess;
                var tanker = tankers[g.Key.TankerId];
                var trips = g.Count();
                // The average load is the share of the tanker's capacity a trip carried.
                var averageLoadPct = tanker.CapacityLiters > 0 && trips > 0
                    ? Math.Round(loaded / trips / tanker.CapacityLiters * 100, 2) : 0m;
                return new FuelTankerReportLineDto(g.Key.TankerId, tanker.Code, g.Key.Name, tanker.RegistrationNo,
                    tanker.Status.ToString(), tanker.CapacityLiters, trips, loaded, sold, averageLoadPct, onHand);
            })
            .OrderBy(l => l.Name)
            .ToList();
    }

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>Loaded, pumped, still on board and each liter's disposition per trip - the
    /// operational-control view. Cost and profit are not here.</summary>
    public async Task<IReadOnlyList<FuelLoadingReportLineDto>> GetLoadingReportAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // Rows are built straight into the DTO in the query, newest load first. The fields
        // computed later are filled in with a with-expression below.
        var trips = await TripsIn(filter)
            .OrderByDescending(t => t.LoadedAt)
            .Select(t => new FuelLoadingReportLineDto(
                t.Id, t.TripNo, t.Tanker.Name,
                t.DriverEmployee != null ? t.DriverEmployee.Name : null,
                t.Product.Name, t.LoadedAt, t.UnloadedAt, t.Status,
                t.Checkpoints.Where(c => c.At == t.LoadedAt && c.FuelTankId == t.FuelTankId)
                    .Select(c => (decimal?)c.TotalizerReading + c.LooseMeasurement - c.TotalizerReading)
                    .FirstOrDefault() ?? 0m,
                t.Checkpoints.Where(c => c.At == t.UnloadedAt && c.FuelTankId == t.FuelTankId)
                    .Select(c => (decimal?)c.TotalizerReading + c.LooseMeasurement - c.TotalizerReading)
                    .FirstOrDefault() ?? 0m,
                // Idle days only while the trip is still in transit.
                t.Status == FuelTripStatus.InTransit ? (int)(DateTime.Now - t.LoadedAt).TotalDays : null))
            .ToListAsync(ct);
        if (trips.Count == 0) return System.Array.Empty<FuelLoadingReportLineDto>();

        var tripIds = trips.Select(t => t.TripId).ToList();
        // Confirmed deliveries only; a Draft doesn't count toward "Sold" or "Current Load".
        var deliveredByTrip = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Confirmed)
            .GroupBy(d => d.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(d => d.QuantityLiters) })
            .ToDictionaryAsync(x => x.TripId, x => x.Liters, ct);
        // Drafted deliveries, kept per row.
        var inTransitRows = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Draft)
            .Select(d => new { d.FuelTripId, d.DeliveredAt, d.QuantityLiters })
            .ToListAsync(ct);
        var inTransitByTrip = inTransitRows
            .GroupBy(d => d.FuelTripId)
            .Select(g => new { TripId = g.Key, Liters = g.Sum(d => d.QuantityLiters) })
            .ToDictionary(x => x.TripId, x => x.Liters);

        var ids = new HashSet<int>(tripIds);
        var adjustments = await PostedQuantityAdjustmentsAsync(
            _db.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)), ct);

        static (decimal Shortage, decimal Gap, decimal Excess) Split(IEnumerable<(
            Domain.Entities.FuelAdjustmentKind Kind, decimal Liters)> rows)
        {
            decimal shortage = 0, gap = 0, excess = 0;
            foreach (var (kind, liters) in rows)
            {
                switch (kind)
                {
                    case Domain.Entities.FuelAdjustmentKind.Shortage: shortage += liters; break;
                    case Domain.Entities.FuelAdjustmentKind.Gap: gap += liters; break;
                    case Domain.Entities.FuelAdjustmentKind.Excess: excess += liters; break;
                }
            }
            return (shortage, gap, excess);
        }
        // The kinds are split into three sums per trip. A trip with no approved adjustments reads
        // back as (0, 0, 0) from GetValueOrDefault.
        var dispositionByTrip = adjustments.GroupBy(a => a.TripId).ToDictionary(g => g.Key, g => Split(g.Select(a => (a.Kind, a.Liters))));

        return trips.Select(t =>
        {
            var delivered = deliveredByTrip.GetValueOrDefault(t.TripId);
            // On hand: loaded, less sold, less any recorded shortage, plus any excess recovered.
            var (shortage, gap, excess) = dispositionByTrip.GetValueOrDefault(t.TripId);
            // While drafted the fuel hasn't actually left the tanker.
            var inTransit = inTransitByTrip.GetValueOrDefault(t.TripId);
            // With 10,000 loaded, 8,000 confirmed, 150 short and 50 excess, on hand is 1,900.
            // Drafted liters are not deducted here.
            var onHand = t.Loaded - delivered - shortage + excess;
            return t with
            {
                LoadedTotal = t.Loaded + t.Unloaded,
                SoldToday = inTransitRows.Where(d => d.FuelTripId == t.TripId && d.DeliveredAt.Date == DateTime.Now.Date).Sum(d => d.QuantityLiters),
                Sold = delivered,
                CurrentLoad = t.Loaded - delivered - shortage - inTransit,
                Shortage = shortage,
                Gap = gap,
                Excess = excess,
                OnHand = onHand,
                InTransit = inTransit,
                ValueShortage = adjustments.Where(a => a.TripId == t.TripId && a.Kind == Domain.Entities.FuelAdjustmentKind.Shortage).Sum(a => a.Cost),
                ValueGap = adjustments.Where(a => a.TripId == t.TripId && a.Kind == Domain.Entities.FuelAdjustmentKind.Gap).Sum(a => a.Cost),
                ValueExcess = adjustments.Where(a => a.TripId == t.TripId && a.Kind == Domain.Entities.FuelAdjustmentKind.Excess).Sum(a => a.Cost),
                ValueOnHand = Math.Round(onHand * t.ProductCostPrice, 4)
            };
        }).ToList();
    }
#endif

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>Sold, returned and net owed per party, largest first.</summary>
    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // The dates are passed as whole days, and the time of day is dropped.
        var rows = await _customers.GetCustomerSummaryAsync(filter.FromDate.Date, filter.ToDate.Date);
        return rows
            .OrderByDescending(r => r.SoldAmount)
            .Select(r => new FuelPartySummaryLineDto(r.CustomerId, r.CustomerName, r.SoldAmount, r.ReturnAmount, r.NetOwed))
            .ToList();
    }
#endif

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // This takes the same day-only dates as the customer summary, with rows sorted by
        // purchased amount, largest first.
        var rows = await _suppliers.GetSupplierSummaryAsync(filter.FromDate.Date, filter.ToDate.Date);
        return rows
            .OrderByDescending(r => r.PurchasedAmount)
            .Select(r => new FuelPartySummaryLineDto(r.SupplierId, r.SupplierName, r.PurchasedAmount, r.ReturnAmount, r.NetOwed))
            .ToList();
    }
#endif

#if LEGACY_DUPLICATE // other version; FuelDistributionReportService.Reconciliation.cs fills FuelReconciliationLineDto
    /// <summary>Per tanker: what was lifted vs. what was sold vs. what its current stock
    /// shows, and the period's posted gap and shortage adjustments.</summary>
    public async Task<IReadOnlyList<FuelReconciliationLineDto>> GetReconciliationAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var tankers = await _db.Tankers.AsNoTracking()
            .Where(t => t.IsActive)
            .Select(t => new { t.Id, t.Name })
            .ToListAsync(ct);

        var (from, to) = Range(filter);
        var toExclusive = to;
        // Transfers are summed per tank id, and the result is looked up below by tanker id. A
        // tanker with no transfers reads as 0.
        var lifted = await _db.FuelTransferOuts.AsNoTracking()
            .Where(t => t.OccurredAt >= from && t.OccurredAt < toExclusive)
            .GroupBy(t => t.FuelTankId)
            .Select(g => new { TankerId = g.Key, Liters = g.Sum(t => t.QuantityLiters) })
            .ToDictionaryAsync(x => x.TankerId, x => x.Liters, ct);

        var sold = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => d.Status != FuelDeliveryStatus.Cancelled && d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .GroupBy(d => d.FuelTank!.FuelTankId)
            .Select(g => new { TankerId = g.Key, Liters = g.Sum(d => d.QuantityLiters) })
            .ToDictionaryAsync(x => x.TankerId, x => x.Liters, ct);

        // Adjustments carry no date, so the trip's load date places them in the range.
        var adjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .Where(a => a.Status == FuelAdjustmentStatus.Approved && a.FuelTrip.LoadedAt >= from && a.FuelTrip.LoadedAt < toExclusive)
            .Select(a => new { a.FuelTrip.TankerId, a.Kind, a.Liters })
            .ToListAsync(ct);

        // What the tanker actually still holds, right now - not filtered by the
        // date range, since it's a state-of-the-world number.
        var stockRows = await _db.StockBalances.AsNoTracking()
            .Where(l => l.WarehouseId == null && l.BranchId == null)
            .GroupBy(l => l.FuelTankId)
            .Select(g => new { TankerId = g.Key, Liters = g.Sum(l => l.QuantityLiters) })
            .ToDictionaryAsync(x => x.TankerId, x => x.Liters, ct);

        // Only active tankers get a row, even if inactive ones moved fuel in the range. The
        // product slot is left null.
        return tankers.Select(t => new FuelReconciliationLineDto(
            t.Id, t.Name, null,
            lifted.GetValueOrDefault(t.Id), sold.GetValueOrDefault(t.Id), stockRows.GetValueOrDefault(t.Id),
            adjustments.Where(a => a.TankerId == t.Id && a.Kind == FuelAdjustmentKind.Gap).Sum(a => a.Liters),
            adjustments.Where(a => a.TankerId == t.Id && a.Kind == FuelAdjustmentKind.Shortage).Sum(a => a.Liters)
        )).ToList();
    }
#endif

#if LEGACY_DUPLICATE // other data model (trip product, checkpoints, fuel purchases); the report in the other FuelDistributionReportService pieces reads this model
    /// <summary>One row per customer that bought fuel in the period - delivered liters and
    /// amount, what was collected, and the customer's balance.</summary>
    public async Task<IReadOnlyList<FuelStationBalanceLineDto>> GetStationBalancesAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var (from, to) = Range(filter);
        var toExclusive = to;

        // The rows come only from customers with non-cancelled deliveries in the range. A customer
        // who only paid in the range gets no row.
        var delivered = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => d.Status != FuelDeliveryStatus.Cancelled && d.DeliveredAt >= from && d.DeliveredAt < toExclusive)
            .GroupBy(d => d.CustomerId!.Value)
            .Select(g => new { CustomerId = g.Key, Liters = g.Sum(d => d.QuantityLiters), Amount = g.Sum(d => d.LineTotal) })
            .ToListAsync(ct);
        var collected = await _db.FuelReceipts.AsNoTracking()
            .Where(r => r.OccurredAt >= from && r.OccurredAt < toExclusive)
            .GroupBy(r => r.CustomerId!.Value)
            .Select(g => new { CustomerId = g.Key, Amount = g.Sum(r => r.Amount) })
            .ToDictionaryAsync(x => x.CustomerId, x => x.Amount, ct);

        var customerIds = delivered.Select(d => d.CustomerId).ToList();
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.CreditLimit })
            .ToDictionaryAsync(c => c.Id, ct);
        // Balances are read for the delivered customers only. A customer missing from the result
        // shows a balance of 0.
        var balances = await _db.GetCustomerBalancesAsync(customerIds, ct);

        return delivered.Select(d =>
        {
            var customer = customers.GetValueOrDefault(d.CustomerId);
            return new FuelStationBalanceLineDto(
                d.CustomerId, customer?.Name ?? $"Customer {d.CustomerId}",
                d.Liters, d.Amount, collected.GetValueOrDefault(d.CustomerId),
                balances.GetValueOrDefault(d.CustomerId));
        }).OrderByDescending(l => l.Balance).ToList();
    }
#endif

    /// <summary>Operational warnings only - every one of these is a thing somebody should
    /// actually go act on, not a metric to display.</summary>
    public async Task<IReadOnlyList<FuelAlertDto>> GetAlertsAsync(CancellationToken ct = default)
    {
        var alerts = new List<FuelAlertDto>();
        var now = DateTime.Now;

        // Started but not finished for too long while still carrying fuel.
        var active = await _fuel.GetActiveTripsAsync(ct);
        foreach (var t in active)
        {
            var days = (int)(now - t.LoadedAt).TotalDays;
            // The alert needs both conditions. A long trip with nothing left on board raises
            // nothing. Days are truncated, so 2.9 days does not alert.
            if (days >= LongTripDays && t.RemainingLiters > 0)
            {
                alerts.Add(new FuelAlertDto("Warning",
                    $"Trip {t.TripNo} ({t.TankerName}) was loaded {days} days ago and still has {t.RemainingLiters:N0} L on board."));
            }
        }

        // Delivery drafts left unconfirmed for more than a day.
        var dayAgo = now.AddDays(-1);
        // A draft counts as stale when its DeliveredAt is more than 24 hours before now, not by
        // calendar day.
        var staleDraftCount = await _db.FuelDeliveries.AsNoTracking()
            .CountAsync(d => d.Status == FuelDeliveryStatus.Draft && d.DeliveredAt < dayAgo, ct);
        if (staleDraftCount > 0)
        {
            alerts.Add(new FuelAlertDto("Warning", $"{staleDraftCount} delivery draft(s) are more than a day old - confirm or cancel them."));
        }

        // Every draft adjustment counts, whatever its kind or date.
        var pendingAdjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .CountAsync(a => a.Status == FuelAdjustmentStatus.Draft, ct);
        if (pendingAdjustments > 0)
        {
            alerts.Add(new FuelAlertDto("Warning", $"{pendingAdjustments} shortage/excess record(s) are waiting for approval."));
        }

        // Real discrepancy, tanker by tanker - today only.
        var today = now.Date;
        // Only today's activity is reconciled against current stock. Differences within 0.001 L
        // are treated as matching, to absorb rounding.
        foreach (var l in (await GetReconciliationAsync(new FuelReportFilterDto(today, today), ct))
            .Where(l => Math.Abs(l.UnreconciledLiters) > 0.001m))
        {
            alerts.Add(new FuelAlertDto("Warning",
                $"{l.TankerName}: {l.UnreconciledLiters:N3} L of {l.ProductName} in the tanker's stock does not match its trip - check stock moved outside Fuel Distribution."));
        }

        // A station past its own credit limit.
        foreach (var s in (await GetStationBalancesAsync(new FuelReportFilterDto(today, today), ct))
            .Where(s => s.OverCreditLimit))
        {
            alerts.Add(new FuelAlertDto("Warning",
                $"{s.StationName} owes {s.Balance:N0}, over its credit limit of {s.CreditLimit:N0}."));
        }

        // Only active tankers are counted.
        var maintenance = await _db.Tankers.AsNoTracking()
            .CountAsync(t => t.IsActive && t.Status == TankerStatus.Maintenance, ct);
        if (maintenance > 0)
        {
            alerts.Add(new FuelAlertDto("Info", $"{maintenance} tanker(s) under maintenance."));
        }

        // A loaded product still at selling price 0 makes every delivery off that truck
        // start from 0 until somebody sets a price.
        var loadedProducts = await _db.FuelTripLoads.AsNoTracking()
            .Select(l => l.ProductId).Distinct().ToListAsync(ct);
        // This covers every product that ever appears on a load, with no date range. The count
        // runs in memory, and zero or negative prices both count as unpriced.
        var unpricedCount = (await _db.Products.AsNoTracking()
                .Where(p => loadedProducts.Contains(p.Id))
                .Select(p => p.SalePrice)
                .ToListAsync(ct))
            .Count(price => price <= 0);
        if (unpricedCount > 0)
        {
            alerts.Add(new FuelAlertDto("Info",
                $"{unpricedCount} fuel product(s) have no selling price - set it under Products so deliveries start from it."));
        }

        // The alerts keep the order in which the checks ran. An empty list means nothing needs
        // action.
        return alerts;
    }
}
