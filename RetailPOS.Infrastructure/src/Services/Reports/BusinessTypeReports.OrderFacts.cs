/*
 * Loads report orders, projecting only the needed columns and each line's quantity and price in
 * the database query, then builds an OrderFact per order with a total computed in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class BusinessTypeReports
{
    private static async Task<List<OrderFact>> OrderFactsAsync(ReportContext ctx, bool settledOnly = true)
    {
        // Orders without a table get null table and section names.
        var q = Orders(ctx, settledOnly)
            .Select(o => new
            {
                o.Id, o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType, o.TableId, Table = o.Table != null ? o.Table.Name : null, Section = o.Table != null ? o.Table.SectionName : null,
                o.WaiterUserId, o.GuestCount,
                Lines = o.Lines.Select(l => new { l.Qty, l.UnitPrice }).ToList()
            });
        var rows = await q.ToListAsync(ctx.Ct);
        // Total is the sum of quantity times unit price, e.g. 2×3.50 + 1×4 = 11; an order with no
        // lines totals zero.
        return rows.Select(o => new OrderFact(o.Id, o.OrderNo, o.OpenedAt, o.SettledAt, o.OrderType, o.TableId, o.Table,
            o.Section, o.WaiterUserId, o.GuestCount, o.Lines.Sum(l => l.Qty * l.UnitPrice))).ToList();
    }
}
