using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Data;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Read-only fuel procurement rollups. Aggregates live off
/// <see cref="Domain.Entities.FuelTripLoad"/> joined to its trip directly —
/// the header's denormalised total (<see cref="Domain.Entities.FuelTrip.TotalLoadedLiters"/>)
/// is not the source for these reports, since it's only materialised at
/// Close and would miss anything logged after the trip is finalised, and it
/// also carries no per-compartment grain (which the tanker report needs).
/// </summary>
public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    private readonly AppDbContext _db;

    public FuelDistributionReportService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Both date bounds are inclusive and compare against the filter's Date part, so any
    /// time-of-day on the filter is dropped. For example, a ToDate of 14:30 on some day still keeps
    /// trips received on that day.
    /// </summary>
    private IQueryable<Domain.Entities.FuelTrip> TripsIn(FuelReportFilterDto filter)
    {
        var q = _db.FuelTrips.AsNoTracking().AsQueryable();

        if (filter.FromDate is not null)
            q = q.Where(t => t.ReceivedDate >= filter.FromDate.Value.Date);
        if (filter.ToDate is not null)
            q = q.Where(t => t.ReceivedDate <= filter.ToDate.Value.Date);
        if (filter.SupplierId is not null)
            q = q.Where(t => t.SupplierId == filter.SupplierId);
        if (filter.TankerId is not null)
            q = q.Where(t => t.TankerId == filter.TankerId);
        if (filter.FuelDepotId is not null)
            q = q.Where(t => t.FuelDepotId == filter.FuelDepotId);

        // A trip with no load lines at all (DRAFT, nothing loaded yet) can't
        // appear in any per-product breakdown anyway, so require at least one
        // load row up front to keep the joined queries below honest.
        return q.Where(t => t.Loads.Any());
    }

    public async Task<IReadOnlyList<FuelTankerReportLineDto>> GetTankerReportAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // Tankers appearing anywhere in the filtered, loads-having trip set —
        // including tankers whose every grouped row below would otherwise be
        // empty, so a returned tanker always has a non-null LatestStatus.
        var tankerIds = await TripsIn(filter)
            .Select(t => t.TankerId)
            .Distinct()
            .ToListAsync(ct);

        // The tanker id list is sent to the database as an IN list, so the tanker rows come back
        // in one round trip.
        var tankers = await _db.Tankers
            .Where(t => tankerIds.Contains(t.Id))
            .AsNoTracking()
            .ToListAsync(ct);

        // Aggregate per (tanker, product) across ALL trips — one row per
        // product in the filter. A tanker with filter-matching trips but zero
        // matching loads (e.g. ProductId narrows everything out) shouldn't
        // return a row at all.
        var productFilter = filter.ProductId;
        // These conditions repeat the ones in TripsIn, less the Loads.Any test, which any load row
        // already satisfies. Keep the two in step. The First lookup in the final projection
        // assumes every tanker with a summary row also has a row in the TripsIn result, and it
        // throws when that is not so.
        var loadsFiltered = _db.FuelTripLoads
            .AsNoTracking()
            .Where(l =>
                (filter.FromDate == null || l.FuelTrip.ReceivedDate >= filter.FromDate.Value.Date) &&
                (filter.ToDate == null || l.FuelTrip.ReceivedDate <= filter.ToDate.Value.Date) &&
                (filter.SupplierId == null || l.FuelTrip.SupplierId == filter.SupplierId) &&
                (filter.FuelDepotId == null || l.FuelTrip.FuelDepotId == filter.FuelDepotId) &&
                (productFilter == null || l.ProductId == productFilter) &&
                _db.FuelTrips.Any(t =>
                    t.Id == l.FuelTripId &&
                    (filter.TankerId == null || t.TankerId == filter.TankerId)));

        // The names are part of the grouping key, so the grouping runs in the database. A product
        // or tanker whose name changes only affects later reads.
        var summaryRows = await loadsFiltered
            .GroupBy(l => new { l.FuelTrip.TankerId, TankerName = l.FuelTrip.Tanker.Name, l.ProductId, ProductName = l.Product.Name })
            .Select(g => new
            {
                g.Key.TankerId,
                g.Key.TankerName,
                g.Key.ProductId,
                g.Key.ProductName,
                TotalLitersLoaded = g.Sum(l => l.QuantityLiters),
                TotalPartiesInvolved = g.Select(l => l.FuelTrip.SupplierId).Distinct().Count()
            })
            .ToListAsync(ct);

        // Every trip's real latest-status row per tanker — independent of the
        // per-product grouping above, so it's one row per tanker, not
        // (tanker × product).
        var latestRows = await TripsIn(filter)
            .OrderByDescending(t => t.StatusChangedDate.DayNumber)
            .ThenByDescending(t => t.StatusChangedTime.Ticks)
            .ThenByDescending(t => t.Id)
            .GroupBy(t => t.TankerId)
            .Select(g => new
            {
                TankerId = g.Key,
                Status = g.First().Status,
                LastUpdated = g.First().StatusChangedDate.ToDateTime(g.First().StatusChangedTime, DateTimeKind.Utc)
            })
            .ToListAsync(ct);

        // Only tankers that actually have matching load rows belong in this
        // report — a bare FuelTrip header (status changed, nothing loaded)
        // has no liters to roll up and must not invent a zero row here.
        return tankers
            .Where(t => summaryRows.Any(r => r.TankerId == t.Id))
            .OrderBy(t => t.Name)
            .Select(t =>
            {
                // TotalPartiesInvolved adds up the per-product distinct supplier counts. One
                // supplier that delivers two products to the same tanker therefore counts as 2.
                var mine = summaryRows.Where(r => r.TankerId == t.Id).OrderBy(r => r.ProductName).ToList();
                // Each tanker here has a load row that passed the filters, so it also has a trip
                // in TripsIn and a row in latestRows.
                var latest = latestRows.First(r => r.TankerId == t.Id);
                return new FuelTankerReportLineDto(
                    TankerId: t.Id,
                    TankerName: t.Name,
                    LatestStatus: latest.Status,
                    StatusLastUpdated: latest.LastUpdated,
                    TotalLitersLoaded: mine.Sum(r => r.TotalLitersLoaded),
                    TotalPartiesInvolved: mine.Sum(r => r.TotalPartiesInvolved),
                    Breakdown: mine.Select(r => new FuelTankerProductBreakdownLineDto(r.ProductId, r.ProductName, r.TotalLitersLoaded)).ToList());
            })
            .ToList();
    }

    public async Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // TripsIn is composed as a subquery, so the trip filters run in the database and only
        // matching load rows are read into memory.
        var rows = await _db.FuelTripLoads
            .AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId) &&
                        (filter.ProductId == null || l.ProductId == filter.ProductId))
            .Select(l => new { l.FuelTrip.SupplierId, SupplierName = l.FuelTrip.Supplier.Name, ProductName = l.Product.Name, l.QuantityLiters, l.PurchaseRate, l.FuelTripId })
            .ToListAsync(ct);

        // Grouping and rounding happen in memory after the read. The value is rounded once, after
        // summing, rather than per line. For example, 1000 L at 1.2345 plus 500 L at 1.1111 gives
        // 1234.5 + 555.55 = 1790.05. Math.Round's default rounds midpoints to even.
        return rows
            .GroupBy(r => new { r.SupplierId, r.SupplierName, r.ProductName })
            .Select(g => new FuelPartySummaryLineDto(
                PartyId: g.Key.SupplierId,
                Name: g.Key.SupplierName,
                ProductName: g.Key.ProductName,
                TotalLiters: g.Sum(r => r.QuantityLiters),
                TotalValue: Math.Round(g.Sum(r => r.QuantityLiters * r.PurchaseRate), 2),
                TripCount: g.Select(r => r.FuelTripId).Distinct().Count()))
            .OrderBy(r => r.Name).ThenBy(r => r.ProductName)
            .ToList();
    }
}
