using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Report pack for restaurant / fuel-station / pharmacy / food-business
/// install profiles.
/// </summary>
internal static partial class BusinessTypeReports
{
#if LEGACY_DUPLICATE // another version of OrderFact; BusinessTypeReports.DistributionFuelProduction.cs holds the one its builder fills
    private sealed record OrderFact(
        int Id,
        string OrderNo,
        DateTime OpenedAt,
        DateTime? SettledAt,
        RestaurantOrderType OrderType,
        int? TableId,
        string? Table,
        string? Section,
        int WaiterUserId,
        int GuestCount,
        decimal Subtotal);
#endif

    private static async Task<List<OrderFact>> LoadOrderFactsAsync(ReportContext ctx)
    {
        // Both period bounds are inclusive and filter on the opening time, not the settlement
        // time.
        var orders = await ctx.Ctx.RestaurantOrders.AsNoTracking()
            .Where(o => o.OpenedAt >= ctx.Start && o.OpenedAt <= ctx.End)
            .Select(o => new
            {
                o.Id, o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType, o.TableId,
                Table = o.Table == null ? null : o.Table.Name,
                Section = o.Table == null ? null : o.Table.Section,
                o.WaiterUserId, o.GuestCount,
                Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList(),
            })
            .ToListAsync();
        // Subtotal is the sum of quantity times unit price per line; an order with no lines gets
        // zero.
        return orders.Select(o => new OrderFact(
            o.Id, o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType, o.TableId, o.Table, o.Section,
            o.WaiterUserId, o.GuestCount, o.Lines.Sum(l => l.Qty * l.UnitPrice))).ToList();
    }

    public static Task<IEnumerable<object[]>> SalesByWaiterAsync(ReportContext ctx) => Task.Run(async () =>
    {
        var orders = await LoadOrderFactsAsync(ctx);
        var users = await ctx.Ctx.Users.AsNoTracking().Select(u => new { u.Id, u.FullName }).ToListAsync();
        var userNames = users.ToDictionary(u => u.Id, u => u.FullName);
        return orders
            .GroupBy(o => o.WaiterUserId)
            .Select(g => ReportContext.Row(
                userNames.GetValueOrDefault(g.Key, "—"), g.Count(), g.Sum(o => o.GuestCount), g.Sum(o => o.Subtotal)))
            .OrderByDescending(r => (decimal)r[3])
            .AsEnumerable();
    });

    public static Task<IEnumerable<object[]>> NozzleReadingsAsync(ReportContext ctx) => Task.Run(async () =>
    {
        var readings = await ctx.Ctx.PumpNozzleReadings.AsNoTracking()
            .Where(r => r.OpenedAt >= ctx.Start && r.OpenedAt <= ctx.End)
            .Select(r => new
            {
                r.ShiftSessionId, r.OpenedAt, r.ClosingReading, r.OpeningReading, r.UnitPriceAtReading,
                Pump = r.Pump.Name, r.NozzleNumber, Product = r.Product.Name,
            })
            .ToListAsync();
        return readings.OrderByDescending(r => r.OpenedAt).ThenBy(r => r.Pump).ThenBy(r => r.NozzleNumber).Select(r =>
        {
            // A nozzle still open has no closing reading, so the lifted difference is null and the
            // row shows zero litres and zero value rather than being dropped.
            var liters = (r.ClosingReading - r.OpeningReading) ?? 0m;
            return ReportContext.Row(r.OpenedAt, r.ShiftSessionId, r.Pump, r.NozzleNumber, r.Product,
                r.OpeningReading, r.ClosingReading, liters, r.UnitPriceAtReading, liters * r.UnitPriceAtReading);
        });
    });

    public static Task<IEnumerable<object[]>> PumpSalesByProductAsync(ReportContext ctx) => Task.Run(async () =>
    {
        // Open readings are excluded here, which is what lets the sums below apply ! to
        // ClosingReading.
        var readings = await ctx.Ctx.PumpNozzleReadings.AsNoTracking()
            .Where(r => r.OpenedAt >= ctx.Start && r.OpenedAt <= ctx.End && r.ClosingReading != null)
            .Select(r => new
            {
                r.OpenedAt, r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading,
                Product = r.Product.Name,
            })
            .ToListAsync();
        return readings
            .GroupBy(r => (Day: r.OpenedAt.Date, r.Product))
            .OrderByDescending(g => g.Key.Day).ThenBy(g => g.Key.Product)
            .Select(g => ReportContext.Row(g.Key.Day, g.Key.Product,
                g.Sum(r => r.ClosingReading!.Value - r.OpeningReading),
                g.Sum(r => (r.ClosingReading!.Value - r.OpeningReading) * r.UnitPriceAtReading)));
    });
}
