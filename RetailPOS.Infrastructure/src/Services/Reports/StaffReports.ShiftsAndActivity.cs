/*
 * Builds staff report rows as object arrays from EF Core queries limited by the context's date
 * range and cancellation token. ShiftSummary totals fiscal sales and returns per cashier, Activity
 * lists recent audit entries, and PriceChanges lists product updates that changed sale or cost
 * price. User and product names come from in-memory lookups and show a dash when missing.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// الموظفون — أداء الكاشير، نشاط المستخدمين (من سجل الرقابة)، تغييرات الأسعار.
/// الأداء يُسند إلى كاشير الوردية (تسليم المهمة).
/// </summary>
internal static partial class StaffReports
{
    public static async Task<IEnumerable<object[]>> ShiftSummary(ReportContext ctx)
    {
        var users = await UserNames(ctx);
        // The range filter uses ConfirmedAt when set and InvoiceDate otherwise, with both ends
        // inclusive.
        var invoices = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(i => (i.Status == SalesInvoiceStatus.Confirmed || i.Status == SalesInvoiceStatus.Returned)
                        && i.IsFiscal && !i.IsDeleted
                        && (i.ConfirmedAt ?? i.InvoiceDate) >= ctx.From && (i.ConfirmedAt ?? i.InvoiceDate) <= ctx.To)
            .Select(i => new { i.ShiftId, i.Status, i.CreatedByUserId, i.SubTotal })
            .ToListAsync(ctx.Ct);
        var shifts = await ctx.Db.Shifts.AsNoTracking()
            .Where(s => s.CashierUserId != null)
            .Select(s => new { s.Id, CashierUserId = s.CashierUserId!.Value })
            .ToListAsync(ctx.Ct);
        var shiftCashier = shifts.ToDictionary(s => s.Id, s => s.CashierUserId);
        // An invoice on shift 5 whose cashier is user 9 counts for user 9 even if user 3 created
        // it; invoices with no shift, or whose shift has no cashier, count for their creator.
        var grp = invoices.GroupBy(i => i.ShiftId != null && shiftCashier.TryGetValue(i.ShiftId.Value, out var c) ? c : i.CreatedByUserId);
        // Groups are ranked by net sales, so confirmed 100 and returned 30 rank as 70. The count
        // column includes returned invoices.
        return grp.OrderByDescending(g => g.Sum(x => x.Status == SalesInvoiceStatus.Confirmed ? x.SubTotal : -x.SubTotal))
            .Select(g => new object[] { users.TryGetValue(g.Key, out var n) ? n : "—", g.Count(),
                g.Sum(x => x.Status == SalesInvoiceStatus.Confirmed ? x.SubTotal : 0m),
                g.Count(x => x.Status == SalesInvoiceStatus.Returned),
                g.Sum(x => x.Status == SalesInvoiceStatus.Returned ? x.SubTotal : 0m) });
    }

    public static async Task<IEnumerable<object[]>> Activity(ReportContext ctx)
    {
        // Ordering happens before Take, so the 500 newest matching entries are kept and the rows
        // stay newest first.
        var data = await ctx.Db.AuditLogs.AsNoTracking()
            .Where(l => l.Timestamp >= ctx.From && l.Timestamp <= ctx.To
                        && (l.Category == AuditCategory.Override || l.Category == AuditCategory.Security || l.Category == AuditCategory.Settings))
            .Select(l => new { l.Timestamp, l.UserRef, l.Action, l.Description, l.TargetRef })
            .OrderByDescending(l => l.Timestamp).Take(500)
            .ToListAsync(ctx.Ct);
        return data.Select(l => new object[] { l.Timestamp, l.UserRef, l.Action, l.Description, l.TargetRef });
    }

    public static async Task<IEnumerable<object[]>> PriceChanges(ReportContext ctx)
    {
        var users = await UserNames(ctx);
        var raw = await AuditQuery(ctx)
            .Where(a => a.Action == AuditAction.Update && a.RecordType == "Product")
            .Select(a => new { a.Timestamp, a.UserId, a.RecordId, a.OldValuesJson, a.NewValuesJson })
            .ToListAsync(ctx.Ct);
        // All product names are loaded so each RecordId can be resolved in memory.
        var names = await ctx.Db.Products.AsNoTracking().Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ctx.Ct);
        // A row is kept only when a new price is present and differs from the old one. Old sale
        // price 10 and new 12 is kept, while an update with neither price in its new values is
        // dropped.
        return raw.Select(a => new { a, op = Num(a.OldValuesJson, "SalePrice"), np = Num(a.NewValuesJson, "SalePrice"),
                oc = Num(a.OldValuesJson, "CostPrice"), nc = Num(a.NewValuesJson, "CostPrice") })
            .Where(x => (x.np.HasValue && x.np != x.op) || (x.nc.HasValue && x.nc != x.oc))
            .OrderBy(x => x.a.Timestamp)
            .Select(x => new object[] { x.a.Timestamp, x.a.UserId is { } u && users.TryGetValue(u, out var n) ? n : "—",
                names.TryGetValue(x.a.RecordId, out var pn) ? pn : "—", x.op, x.np, x.oc, x.nc });
    }
}
