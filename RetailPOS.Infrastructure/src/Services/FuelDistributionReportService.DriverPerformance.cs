/*
 * Builds a per-driver fuel report for the trips matching a filter. It loads those trips with
 * driver names, fetches their loads, confirmed deliveries and posted adjustments by trip id in
 * separate queries, then groups and totals everything in memory, highest delivered liters first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelDistributionReportService : IFuelDistributionReportService
{
    public async Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct)
    {
        // Trips without a driver take a fixed placeholder name, so they are grouped under that
        // name.
        var trips = await TripsIn(filter)
            .Select(t => new
            {
                t.Id,
                t.DriverEmployeeId,
                DriverName = t.Driver != null ? t.Driver.FullName : "(no driver)"
            })
            .ToListAsync(ct);

        var ids = trips.Select(t => t.Id).ToList();

        var loads = await _db.FuelTripLoads.AsNoTracking()
            .Where(l => ids.Contains(l.FuelTripId))
            .Select(l => new { l.FuelTripId, l.QuantityLiters })
            .ToListAsync(ct);

        // Only confirmed deliveries count; one without an invoice adds zero net value but still
        // adds its liters.
        var deliveries = await _db.FuelDeliveries.AsNoTracking()
            .Where(d => ids.Contains(d.FuelTripId) && d.Status == FuelDeliveryStatus.Confirmed)
            .Select(d => new
            {
                d.FuelTripId,
                d.QuantityLiters,
                Net = d.SalesInvoice != null ? d.SalesInvoice.NetTotal : 0m
            })
            .ToListAsync(ct);

        var adjustments = await PostedQuantityAdjustmentsAsync(_db.FuelTripAdjustments.Where(a => ids.Contains(a.FuelTripId)), ct);

        return trips
            .GroupBy(t => new { t.DriverEmployeeId, t.DriverName })
            .Select(g =>
            {
                var tripIds = g.Select(t => t.Id).ToHashSet();
                var driverDeliveries = deliveries.Where(d => tripIds.Contains(d.FuelTripId)).ToList();
                var loaded = loads.Where(l => tripIds.Contains(l.FuelTripId)).Sum(l => l.QuantityLiters);
                // Only shortage adjustments feed this figure; other kinds are ignored here.
                var shortage = adjustments.Where(a => tripIds.Contains(a.TripId) && a.Kind == FuelAdjustmentKind.Shortage).Sum(a => a.Liters);
                // Shortage percent is shortage over loaded liters, rounded to three decimals: 12
                // of 4000 liters gives 0.3. Zero loaded liters yields 0 instead of dividing by
                // zero.
                return new FuelDriverPerformanceLineDto(
                    g.Key.DriverEmployeeId, g.Key.DriverName, g.Count(), driverDeliveries.Count,
                    loaded, driverDeliveries.Sum(d => d.QuantityLiters), shortage,
                    loaded > 0 ? Math.Round(shortage / loaded * 100, 3) : 0m, driverDeliveries.Sum(d => d.Net));
            })
            .OrderByDescending(x => x.LitersDelivered)
            .ToList();
    }
}
