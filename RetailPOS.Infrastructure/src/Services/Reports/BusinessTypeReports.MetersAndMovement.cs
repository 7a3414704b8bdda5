using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports;

// Business-Type Reports — filling & gas station.
// Each builder receives a ReportContext. All date filtering is on the operational date (OpenedAt).
internal static partial class BusinessTypeReports
{
    // قراءات العدادات: every nozzle reading in the date window, with the nozzle's pump/product.
    // A reading without a closing value counts as zero liters dispensed; the value column is
    // liters × the price at the time of reading.
    internal static async Task<IEnumerable<object[]>> MeterReadingsAsync(ReportContext ctx)
    {
        // The window is half-open on the shift's OpenedAt: From is included, To is excluded, so a
        // shift opened exactly at To falls in the next window.
        var readings = await ctx.Db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ShiftSession.OpenedAt >= ctx.From && r.ShiftSession.OpenedAt < ctx.To)
            .Select(r => new { r.ShiftSession.OpenedAt, r.ShiftSessionId, Pump = r.Nozzle.Pump.Name,
                               r.Nozzle.NozzleNumber, Product = r.Nozzle.Tank.Product.Name,
                               r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading })
            .ToListAsync(ctx.Ct);

        // Sorting happens in memory after the fetch; rows are ordered by shift open time, then
        // pump name, then nozzle number.
        return readings
            .OrderBy(r => r.OpenedAt).ThenBy(r => r.Pump).ThenBy(r => r.NozzleNumber)
            .Select(r =>
            {
                // A still-open reading (no closing value) yields 0 liters and so 0 value; a
                // reading of 1000 → 1250 at 2.5 yields 250 liters and 625.
                var dispensed = r.ClosingReading == null ? 0m : r.ClosingReading.Value - r.OpeningReading;
                return ReportContext.Row(
                    r.OpenedAt, r.ShiftSessionId, r.Pump, r.NozzleNumber, r.Product,
                    r.OpeningReading, r.ClosingReading, dispensed,
                    r.UnitPriceAtReading, dispensed * r.UnitPriceAtReading);
            });
    }

    // حركة العدادات: dispensed liters and their value per day per product over the window,
    // recomputed from the closed readings.
    internal static async Task<IEnumerable<object[]>> DailyMovementAsync(ReportContext ctx)
    {
        // Open readings are filtered in the database, which is what makes the ClosingReading!
        // dereferences below hold.
        var readings = await ctx.Db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ClosingReading != null && r.ShiftSession.OpenedAt >= ctx.From && r.ShiftSession.OpenedAt < ctx.To)
            .Select(r => new { r.ShiftSession.OpenedAt, Product = r.Nozzle.Tank.Product.Name, r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading })
            .ToListAsync(ctx.Ct);

        // Grouping is by the calendar date of OpenedAt, so a shift that runs past midnight counts
        // wholly on the day it opened.
        return readings
            .GroupBy(r => (Date: r.OpenedAt.Date, r.Product))
            .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Product)
            .Select(g => ReportContext.Row(g.Key.Date, g.Key.Product,
                g.Sum(r => r.ClosingReading!.Value - r.OpeningReading),
                g.Sum(r => (r.ClosingReading!.Value - r.OpeningReading) * r.UnitPriceAtReading)));
    }
}
