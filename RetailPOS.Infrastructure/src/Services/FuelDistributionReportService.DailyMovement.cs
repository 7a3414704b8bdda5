/*
 * Builds a per-day fuel movement report by loading three filtered lists into memory: trip loads,
 * deliveries with their invoice net totals, and approved adjustments. It then groups them by
 * calendar day. Loads and deliveries take the date of their own timestamps, while adjustment times
 * pass through Local first. Each output line sums one day's liters per category, and days with no
 * rows produce no line.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Application.Services;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Daily movement report — one line per day with loads, deliveries or confirmed adjustments within the filters.</summary>
public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelDailyMovementLineDto>> GetDailyMovementAsync(
        FuelReportFilterDto filter, CancellationToken ct = default)
    {
        var (fromLocal, toLocal) = Range(filter);

        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => TripsIn(filter).Select(t => t.Id).Contains(l.FuelTripId)
                        && (filter.ProductId == null || l.ProductId == filter.ProductId))
            .Select(l => new { l.FuelTrip.LoadedAt, l.QuantityLiters })
            .ToListAsync(ct);

        // A delivery with no sales invoice adds zero to the day's net total instead of failing.
        var deliveries = await ConfirmedDeliveriesIn(filter)
            .Select(d => new { d.DeliveredAt, d.QuantityLiters, Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m })
            .ToListAsync(ct);

        // The local bounds from Range are converted to UTC here because adjustments are filtered
        // directly on their CreatedAt values.
        var (fromUtc, toUtc) = (fromLocal.ToUniversalTime(), toLocal.ToUniversalTime());
        // Only approved adjustments count. The range is half-open, so one created exactly at toUtc
        // is excluded. A null ProductId or TankerId filter keeps every product or tanker.
        var adjustments = await _db.FuelTripAdjustments.AsNoTracking()
            .Where(a => a.Status == FuelAdjustmentStatus.Approved
                        && a.CreatedAt >= fromUtc && a.CreatedAt < toUtc
                        && (filter.ProductId == null || a.ProductId == filter.ProductId)
                        && (filter.TankerId == null || a.FuelTrip!.TankerId == filter.TankerId))
            .Select(a => new { a.CreatedAt, a.Kind, a.QuantityLiters })
            .ToListAsync(ct);

        // The days are the distinct union of all three sources' dates, sorted ascending. For
        // example, a load on the 3rd and a shortage on the 5th give two lines and no line for the
        // 4th. Each sum rescans the in-memory lists for that day.
        return loads.Select(l => l.LoadedAt.Date).Concat(deliveries.Select(d => d.DeliveredAt.Date))
            .Concat(adjustments.Select(a => Local(a.CreatedAt).Date))
            .Distinct().OrderBy(d => d)
            .Select(day => new FuelDailyMovementLineDto(day,
                loads.Where(l => l.LoadedAt.Date == day).Sum(l => l.QuantityLiters),
                deliveries.Where(d => d.DeliveredAt.Date == day).Sum(d => d.QuantityLiters),
                adjustments.Where(a => Local(a.CreatedAt).Date == day && a.Kind == FuelAdjustmentKind.Shortage).Sum(a => a.QuantityLiters),
                adjustments.Where(a => Local(a.CreatedAt).Date == day && a.Kind == FuelAdjustmentKind.Excess).Sum(a => a.QuantityLiters),
                adjustments.Where(a => Local(a.CreatedAt).Date == day && a.Kind == FuelAdjustmentKind.ReturnToDepot).Sum(a => a.QuantityLiters),
                adjustments.Where(a => Local(a.CreatedAt).Date == day && a.Kind == FuelAdjustmentKind.TransferToStorage).Sum(a => a.QuantityLiters),
                deliveries.Where(d => d.DeliveredAt.Date == day).Sum(d => d.Net)))
            .ToList();
    }
}
