using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Thin EF query helpers shared by the specialised data loaders. Intentionally
/// small — only the queries that more than one designer needs are factored out;
/// one-off aggregations live in their respective loader to keep cognitive load
/// low.
///
/// All queries:
///   • Use <c>AsNoTracking()</c> — read-only path, no change tracking cost.
///   • Filter on the loader-supplied <see cref="StudioLoadContext.From"/> /
///     <see cref="StudioLoadContext.To"/> wall-clock window.
///   • Project only the columns the designers need (no full-entity hydration).
/// </summary>
internal static partial class StudioSources
{
    /// <summary>
    /// Project all <see cref="RestaurantOrder"/> rows in the loader window into a
    /// flat shape with line totals computed up-front — every restaurant designer
    /// reads this and then aggregates in memory.
    /// </summary>
    public static async Task<List<OrderRow>> LoadOrdersAsync(StudioLoadContext ctx)
    {
        // Loads every user, not only the waiters in the window, so the lookup can be built before
        // the order query. Its cost grows with the user table, not with the period.
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.FullName })
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);

        // The window is half-open: an order opened exactly at To falls in the next period. Because
        // lines are projected as a nested list, each order's lines arrive in the same query.
        var orders = await ctx.Db.RestaurantOrders.AsNoTracking()
            .Where(o => o.OpenedAt >= ctx.From && o.OpenedAt < ctx.To)
            .Select(o => new
            {
                o.OrderNo,
                o.OpenedAt,
                o.SettledAt,
                o.OrderType,
                o.Status,
                Table   = o.Table != null ? o.Table.Name        : null,
                Section = o.Table != null ? o.Table.SectionName : null,
                o.WaiterUserId,
                o.GuestCount,
                Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList(),
            })
            .ToListAsync(ctx.Ct);

        // Totals are summed in memory after the query. An order with no lines gets LineTotal 0 and
        // LineCount 0. For example, lines of 2 × 5.00 and 1 × 3.50 give LineTotal 13.50 and
        // LineCount 3.
        return orders.Select(o => new OrderRow(
            o.OrderNo,  o.OpenedAt, o.SettledAt,
            o.OrderType, o.Status,
            o.Table, o.Section, o.WaiterUserId, o.GuestCount,
            LineTotal: o.Lines.Sum(l => l.Qty * l.UnitPrice),
            LineCount: o.Lines.Sum(l => l.Qty)))
            .OrderBy(o => o.OpenedAt)
            .ToList();
    }

    /// <summary>
    /// Pulls fuel-dispenser sales joined to nozzle / bay so the loader has access to
    /// PumpCode + ThumbNumber + KindCode in a single round trip.
    /// </summary>
    public static async Task<List<NozzleRow>> LoadNozzleSalesAsync(StudioLoadContext ctx)
    {
        // Uses the same half-open window as the orders. The ! only silences the compiler; the join
        // to nozzle and bay is done inside this one query.
        var rows = await ctx.Db.DispenserSales.AsNoTracking()
            .Where(s => s.DispensedAt >= ctx.From && s.DispensedAt < ctx.To)
            .Select(s => new NozzleRow(
                SaleId: s.Id,
                NozzleId: s.NozzleId,
                PumpCode: s.Nozzle!.FuelBay.PumpCode,
                Thumb: s.Nozzle.ThumbNumber,
                Kind: s.Nozzle.FuelBay.KindCode,
                DispensedAt: s.DispensedAt,
                Volume: s.Volume,
                Total: s.TotalPrice,
                Shift: s.ShiftId))
            .ToListAsync(ctx.Ct);
        // Returned in database order, unlike the orders, which are sorted by opening time.
        return rows;
    }
}
