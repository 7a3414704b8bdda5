/*
 * Loads two fuel datasets for report sources: per-shift nozzle meter readings and fuel deliveries.
 * Each method reads the database, date window and cancellation token from the shared load context,
 * projects untracked rows into flat records, then sorts them by date in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// The report sources of the Report Studio.
/// </summary>
internal static partial class StudioSources
{
    public static async Task<List<NozzleRow>> LoadNozzle(StudioLoadContext ctx)
    {
        // The window is half-open and tested against the shift's opening time, so readings follow
        // their shift's start date.
        var rows = await ctx.Db.NozzleShiftReadings
            .AsNoTracking()
            .Where(r => r.ShiftSession.OpenedAt >= ctx.From && r.ShiftSession.OpenedAt < ctx.To)
            .Select(r => new NozzleRow(r.ShiftSession.OpenedAt, r.ShiftSessionId,
                r.Nozzle.Pump.Name, r.Nozzle.NozzleNumber, r.Nozzle.Tank.Product.Name,
                r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading))
            .ToListAsync(ctx.Ct);
        // LINQ OrderBy is stable, so rows sharing an opening time keep their query order.
        return rows.OrderBy(r => r.OpenedAt).ToList();
    }

    public static async Task<List<FuelDeliveryRow>> LoadFuelDelivery(StudioLoadContext ctx)
    {
        var rows = await ctx.Db.FuelDeliveries
            .AsNoTracking()
            .Where(d => d.DeliveredAt >= ctx.From && d.DeliveredAt < ctx.To)
            .Select(d => new FuelDeliveryRow(d.DeliveryNo, d.DeliveredAt,
                d.FuelTrip.TripNo, d.FuelTrip.Tanker.Name, d.FuelTrip.Driver.FullName,
                d.Customer.Name, d.Product.Name, d.QuantityLiters, d.MeterQuantityLiters,
                d.Rate, d.DiscountAmount, d.Status.ToString()))
            .ToListAsync(ctx.Ct);
        // Date holds DeliveredAt, the same field the window filters on.
        return rows.OrderBy(d => d.Date).ToList();
    }
}
