/*
 * Loads the period's sales return lines as flat facts for the sales reports. It runs an untracked
 * query filtered by return date, approval status and an optional category, then maps the rows to
 * ReturnLineFact in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

// ============================================================
//  SALES PERFORMANCE REPORTS
// ============================================================
internal static partial class SalesReports
{
    // Return line facts for the period; rejected returns are excluded.
    private static async Task<List<ReturnLineFact>> ReturnLinesAsync(ReportContext ctx)
    {
        // The date window includes From and excludes To. The category filter applies only when
        // CategoryId has a value.
        var rows = await ctx.Db.SalesReturnLines.AsNoTracking()
            .Where(l => l.SalesReturn.ReturnDate >= ctx.From && l.SalesReturn.ReturnDate < ctx.To
                     && l.SalesReturn.ApprovalStatus != ApprovalStatus.Rejected)
            .Where(l =>
                !ctx.P.CategoryId.HasValue ||
                l.SalesInvoiceLine.Product.CategoryId == ctx.P.CategoryId.Value)
            .Select(l => new
            {
                l.SalesReturnId,
                l.SalesInvoiceLine.ProductId,
                Product = l.SalesInvoiceLine.Product.Name,
                l.ReturnQty,
                l.Amount,
                l.Reason
            }).ToListAsync(ctx.Ct);
        // Mapping runs after ToListAsync. A null Reason becomes an empty string.
        return rows.Select(l => new ReturnLineFact(
            l.SalesReturnId, l.ProductId, l.Product, l.ReturnQty, l.Amount, l.Reason ?? "")).ToList();
    }
}
