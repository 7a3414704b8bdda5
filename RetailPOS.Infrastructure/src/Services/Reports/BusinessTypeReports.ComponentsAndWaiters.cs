using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    // ---- production ----
    /// <summary>Components consumed by completed production orders scheduled in the range, by
    /// component: product, order count, quantity consumed and cost.</summary>
    public static async Task<IEnumerable<object[]>> ComponentUsage(ReportContext ctx)
    {
        // Scheduled date is half-open, From inclusive and To exclusive, so adjacent periods do not
        // count an order twice.
        var lines = await ctx.Db.ProductionOrderLines.AsNoTracking()
            .Where(l => l.ProductionOrder.Status == ProductionOrderStatus.Completed
                        && l.ProductionOrder.ScheduledDate >= ctx.From
                        && l.ProductionOrder.ScheduledDate < ctx.To)
            .Select(l => new
            {
                l.ComponentProductId,
                Product = l.ComponentProduct.Name,
                l.ProductionOrderId,
                l.QtyConsumed,
                l.LineCost
            })
            .ToListAsync(ctx.Ct);
        // Rows are read in full and grouped in memory; one order can consume a component on
        // several lines, so the order count uses distinct order ids. Two lines of order 7 and one
        // of order 9 give a count of 2.
        return lines.GroupBy(l => l.ComponentProductId)
            .Select(g => ReportContext.Row(
                g.First().Product,
                g.Select(l => l.ProductionOrderId).Distinct().Count(),
                g.Sum(l => l.QtyConsumed),
                g.Sum(l => l.LineCost)))
            .OrderByDescending(r => (decimal)r[3]);
    }

    // ---- restaurant ----
    /// <summary>Settled restaurant orders by waiter: order count, guests
    /// covered, revenue and average per guest and per order.</summary>
    public static async Task<IEnumerable<object[]>> ByWaiter(ReportContext ctx)
    {
        // All users are loaded once so that waiter names resolve without a lookup per group.
        var users = await ctx.Db.Users.AsNoTracking().Select(u => new { u.Id, u.FullName })
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);
        var grouped = (await OrderFactsAsync(ctx, settledOnly: true)).GroupBy(o => o.WaiterUserId);
        // Averages go through ReportContext.Div; a waiter with revenue 300 over 12 guests in 4
        // orders gets 25 per guest and 75 per order.
        return grouped.Select(g => ReportContext.Row(
                users.GetValueOrDefault(g.Key) ?? ("#" + g.Key), // user row may be gone
                g.Count(),
                g.Sum(o => o.Guests),
                g.Sum(o => o.Value),
                ReportContext.Div(g.Sum(o => o.Value), g.Sum(o => o.Guests)),
                ReportContext.Div(g.Sum(o => o.Value), g.Count())))
            .OrderByDescending(r => (decimal)r[3]);
    }

    /// <summary>Cancelled restaurant orders with their note:
    /// order, opened, type, table, waiter, revenue, note. Whole matching set.</summary>
    public static async Task<IEnumerable<object[]>> OrderNotes(ReportContext ctx)
    {
        var users = await ctx.Db.Users.AsNoTracking().Select(u => new { u.Id, u.FullName })
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);
        // Ids of cancelled orders and their notes; the facts below are read with settledOnly: false,
        // so only ids found here reach the report, and notes[o.Id] cannot miss.
        var notes = await Orders(ctx, settledOnly: false)
            .Where(o => o.Status == RestaurantOrderStatus.Cancelled)
            .Select(o => new { o.Id, o.Notes })
            .ToDictionaryAsync(o => o.Id, o => o.Notes, ctx.Ct);
        return (await OrderFactsAsync(ctx, settledOnly: false))
            .Where(o => notes.ContainsKey(o.Id))
            .OrderBy(o => o.OpenedAt)
            .Select(o => ReportContext.Row(o.OrderNo, o.OpenedAt, o.Type.ToString(), o.Table,
                users.GetValueOrDefault(o.WaiterUserId), o.Value, notes[o.Id]));
    }
}
