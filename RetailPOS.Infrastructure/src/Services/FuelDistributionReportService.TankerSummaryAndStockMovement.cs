/*
 * Builds three read-only fuel reports: liters loaded and delivered per tanker, confirmed delivered
 * liters and cost per trip, and a list of tank stock movements. The first two reports start from
 * TripsIn(filter) to collect trip ids, then read loads or deliveries for those ids, so they share
 * that trip selection. Stock movements apply the date and tanker filters directly to adjustment
 * rows. Each query projects only the needed columns before materializing.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelTankerReportLineDto>> GetSummaryByTankerAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        // Every tanker from this list gets a line, even one with no trips in range, whose totals
        // then come out as zero. The TankerId filter is applied later, in memory.
        var tankers = await _fuel.GetTankersAsync(true, ct);

        var trips = await TripsIn(filter)
            .Select(t => new { t.Id, t.TankerId })
            .ToListAsync(ct);
        var tripIds = trips.Select(t => t.Id).ToList();

        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => tripIds.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters })
            .ToListAsync(ct);

        // Only deliveries whose status value is 2 count toward LitersDelivered.
        var delivered = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId) && (int)d.Status == 2)
            .Select(d => new { d.FuelTripId, d.QuantityLiters })
            .ToListAsync(ct);

        // Each load or delivery is matched to a tanker through its trip's TankerId. For example,
        // loads of 3000 and 2000 on two trips of the same tanker give LitersLoaded 5000.
        return tankers
            .Where(tk => !filter.TankerId.HasValue || tk.Id == filter.TankerId.Value)
            .Select(tk => new FuelTankerReportLineDto
            {
                TankerId = tk.Id,
                TankerName = tk.BlockLabel,
                LitersLoaded  = loads.Where(l => trips.Any(t => t.Id == l.FuelTripId && t.TankerId == tk.Id)).Sum(l => l.QuantityLiters),
                LitersDelivered = delivered.Where(d => trips.Any(t => t.Id == d.FuelTripId && t.TankerId == tk.Id)).Sum(d => d.QuantityLiters),
            })
            .ToList();
    }

    public async Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var trips = await TripsIn(filter)
            .Select(t => new { t.Id, t.TripNumber, t.DispatchedAt, t.Driver.FullName, t.Destination, t.Status })
            .ToListAsync(ct);
        var tripIds = trips.Select(t => t.Id).ToList();

        // Sums run per trip in the database. The nullable cast lets a trip with only unconfirmed
        // deliveries yield null, which becomes 0. Cost is the sum of liters times cost per liter,
        // so 1000 at 1.20 plus 500 at 1.30 gives 1850.
        var deliveryTotals = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => tripIds.Contains(d.FuelTripId))
            .GroupBy(d => d.FuelTripId)
            .Select(g => new
            {
                TripId = g.Key,
                Liters = g.Where(d => (int)d.Status == (int)FuelDeliveryStatus.Confirmed).Sum(d => (decimal?)d.QuantityLiters) ?? 0m,
                Cost = g.Where(d => (int)d.Status == (int)FuelDeliveryStatus.Confirmed).Sum(d => (decimal?)(d.QuantityLiters * d.CostPerLiterToCompany)) ?? 0m,
            })
            .ToDictionaryAsync(x => x.TripId, ct);

        return trips.Select(t =>
        {
            // A trip with no delivery rows is absent from the dictionary, so lt stays null, both
            // totals fall back to 0, and the trip still gets a line.
            deliveryTotals.TryGetValue(t.Id, out var lt);
            var delivered = lt?.Liters ?? 0m;
            var cost = lt?.Cost ?? 0m;
            return new FuelTripProfitLineDto
            {
                TripId = t.Id,
                TripNumber = t.TripNumber,
                DateUtc = t.DispatchedAt,
                DriverName = t.FullName,
                Destination = t.Destination,
                Status = t.Status,
                LitersDelivered = delivered,
                FuelCost = cost,
            };
        }).ToList();
    }

    public async Task<IReadOnlyList<FuelStockMovementLineDto>> GetStockMovementAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var q = _db.FuelTankAdjustments.AsNoTracking();
        // Both date bounds are optional and inclusive.
        if (filter.From.HasValue) q = q.Where(a => a.OccurredAt >= filter.From.Value);
        if (filter.To.HasValue) q = q.Where(a => a.OccurredAt <= filter.To.Value);
        if (filter.TankerId.HasValue) q = q.Where(a => a.TankerId == filter.TankerId.Value);

        var rows = await q
            .Select(a => new
            {
                a.Id,
                a.TankerId,
                a.OccurredAt,
                a.Kind,
                a.QuantityLiters,
                a.CashAmount,
            })
            .ToListAsync(ct);

        // Kind is read as a number and shown by enum name. A value not defined in
        // FuelAdjustmentKind prints as its number.
        return rows.Select(a => new FuelStockMovementLineDto
        {
            StockMovementId = a.Id,
            TankerId = a.TankerId,
            OccurredAtUtc = a.OccurredAt,
            Kind = ((FuelAdjustmentKind)a.Kind).ToString(),
            LitersChange = a.QuantityLiters,
            CashAmount = a.CashAmount,
        }).ToList();
    }
}
