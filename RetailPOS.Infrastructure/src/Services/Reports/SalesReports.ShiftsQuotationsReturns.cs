/*
 * Builds three sales report tables, each as a sequence of object-array rows drawn from a
 * ReportContext. Shift sales reuse the context's sale facts and label each shift with its terminal
 * name from one batched lookup. Quotation rows count statuses per day, and returns query the date
 * window directly, optionally filtered by customer.
 */
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Sales-side reports (read model).</summary>
internal static partial class SalesReports
{
    public static async Task<IEnumerable<object[]>> SalesByShift(ReportContext ctx)
    {
        var facts = await ctx.SaleFactsAsync();
        // Distinct shift ids let the terminal names load in a single query.
        var shiftIds = facts.Select(s => s.ShiftSessionId).Distinct().ToList();
        var terminals = await ctx.Db.ShiftSessions.AsNoTracking()
            .Where(s => shiftIds.Contains(s.Id))
            .Select(s => new { s.Id, Name = s.Terminal.Name })
            .ToDictionaryAsync(s => s.Id, s => s.Name, ctx.Ct);
        // A shift missing from the lookup keeps only its id, e.g. "#42" instead of "#42 - Till 1".
        return Grouped(facts, s => terminals.TryGetValue(s.ShiftSessionId, out var tn)
            ? $"#{s.ShiftSessionId} - {tn}"
            : $"#{s.ShiftSessionId}", k => k);
    }

    public static async Task<IEnumerable<object[]>> QuotationRows(ReportContext ctx)
    {
        var quotations = await ctx.QuotationFactsAsync();
        return quotations.GroupBy(q => q.Day).Select(g =>
        {
            var ls = g.ToList();
            var converted = ls.Count(x => x.Status == QuotationStatus.Converted);
            // Only Converted, Open and Cancelled get their own counts, so any other status counts
            // only toward the day's total.
            return ReportContext.Row(g.Key, ls.Count, converted, ls.Count(x => x.Status == QuotationStatus.Open),
                ls.Count(x => x.Status == QuotationStatus.Cancelled), ReportContext.Pct(converted, ls.Count),
                ls.Sum(x => x.NetTotal), ls.Where(x => x.Status == QuotationStatus.Converted).Sum(x => x.NetTotal));
        });
    }

    public static async Task<IEnumerable<object[]>> Returns(ReportContext ctx)
    {
        // From is inclusive and To exclusive, so a return dated exactly at To falls outside this
        // window.
        var q = ctx.Db.SalesReturns.AsNoTracking().Where(r => r.ReturnDate >= ctx.From && r.ReturnDate < ctx.To);
        if (ctx.P.CustomerId is { } cid) q = q.Where(r => r.CustomerId == cid);
        var rows = await q.Select(r => new { r.ReturnNo, r.ReturnDate, InvoiceNo = r.OriginalSalesInvoice.InvoiceNo, Customer = r.Customer.Name, r.RefundMode, r.ApprovalStatus, r.RefundAmount }).ToListAsync(ctx.Ct);
        // Ordering by date runs in memory after projection, and the enum values are rendered by
        // name through ToString.
        return rows.OrderBy(r => r.ReturnDate).Select(r => ReportContext.Row(r.ReturnNo, r.ReturnDate, r.InvoiceNo, r.Customer, r.RefundMode.ToString(), r.ApprovalStatus.ToString(), r.RefundAmount));
    }
}
