/*
 * Builds the rows for sales reports: daily totals, discounts, below-list prices, returns,
 * receivables, payments and period comparisons. Most builders load sale or sale-line facts from
 * the ReportContext, group and sum them in memory with LINQ, and shape each row with
 * ReportContext.Row. The returns and payment builders query the database directly without
 * tracking. The two comparison builders clone the report parameters and shift the date range. They
 * then run a second ReportContext on the same database and cancellation token, and merge the two
 * keyed totals.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Report builders for the sales screen. Each builder is a query over the
/// tenant context and returns its rows as object arrays.
/// </summary>
internal static partial class SalesReports
{
    // ---- Sales ------------------------------------------------------------

    public static async Task<IEnumerable<object[]>> DailySalesAsync(ReportContext ctx)
    {
        var sales = await ctx.SaleFactsAsync();
        var items = await ctx.SaleLineFactsAsync();
        // Item quantity per invoice. An invoice with no lines is read back as 0 through
        // GetValueOrDefault.
        var itemsBy = items.GroupBy(l => l.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(l => l.Qty));
        return sales.GroupBy(s => s.Date.Date).OrderBy(g => g.Key).Select(g =>
        {
            var total = g.Sum(s => s.Net);
            var qty = g.Sum(s => itemsBy.GetValueOrDefault(s.Id));
            // The columns are day, invoice count, items, items per invoice, net total and net per
            // invoice. Both averages divide by the day's invoice count.
            return ReportContext.Row(g.Key, g.Count(), qty, ReportContext.Div(qty, g.Count()),
                total, ReportContext.Div(total, g.Count()));
        });
    }

    public static async Task<IEnumerable<object[]>> DiscountSalesAsync(ReportContext ctx)
    {
        var sales = await ctx.SaleFactsAsync();
        var lines = await ctx.SaleLineFactsAsync();
        // Line-level discounts are summed per invoice so they can be matched to the sale facts by
        // Id.
        var lineDiscounts = lines.GroupBy(l => l.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(l => l.LineDiscount));
        return sales.GroupBy(s => s.User).Select(g =>
        {
            // Only the summed line discount is rounded to 2 places. The invoice discount is used
            // as stored.
            var lineDiscount = Math.Round(g.Sum(s => lineDiscounts.GetValueOrDefault(s.Id)), 2);
            var invoiceDiscount = g.Sum(s => s.Discount);
            return ReportContext.Row(g.Key, g.Count(), g.Count(s => s.Discount > 0 || lineDiscounts.GetValueOrDefault(s.Id) > 0),
                lineDiscount, invoiceDiscount, lineDiscount + invoiceDiscount,
                ReportContext.Pct(lineDiscount + invoiceDiscount, g.Sum(s => s.Net) + lineDiscount + invoiceDiscount));
        });
    }

    public static async Task<IEnumerable<object[]>> UserDiscountSalesAsync(ReportContext ctx)
    {
        // A price discount is the gap between the list price and the price charged.
        var lines = await ctx.SaleLineFactsAsync();
        // Only lines with a positive list price that were charged below it are kept. The last
        // column is the gap times the quantity: list 12, charged 10, quantity 3 gives 6.
        return lines.Where(l => l.ListPrice > 0 && l.UnitPrice < l.ListPrice)
            .Select(l => ReportContext.Row(l.InvoiceNo, l.Date, l.User, l.Product, l.Qty, l.ListPrice, l.UnitPrice, l.MinPrice,
                (l.ListPrice - l.UnitPrice) * l.Qty));
    }

    // ---- Returns and refunds ------------------------------------------------

    /// <summary>Returns and exchanges booked in the period, by date.</summary>
    public static async Task<IEnumerable<object[]>> SaleReturnsAsync(ReportContext ctx)
    {
        // The upper bound is the start of the day after ToDate, so returns at any time on the last
        // day are included.
        var toExclusive = ctx.P.ToDate.Date.AddDays(1);
        var rows = await ctx.Db.SaleReturns.AsNoTracking()
            .Where(r => !r.IsDeleted && r.ReturnDate >= ctx.P.FromDate && r.ReturnDate < toExclusive)
            .Select(r => new
            {
                r.ReturnNo, r.ReturnDate, InvoiceNo = r.Invoice.InvoiceNo,
                Customer = r.Invoice.Customer.Name, r.RefundMode, r.ApprovalStatus, r.RefundAmount
            }).ToListAsync(ctx.Ct);
        // Ordering is done in memory after the query has been materialized.
        return rows.OrderBy(r => r.ReturnDate).Select(r =>
            ReportContext.Row(r.ReturnNo, r.ReturnDate, r.InvoiceNo, r.Customer, r.RefundMode.ToString(),
                r.ApprovalStatus.ToString(), r.RefundAmount));
    }

    /// <summary>Which products come back, and at what rate against what was sold.</summary>
    public static async Task<IEnumerable<object[]>> ReturnProductsAsync(ReportContext ctx)
    {
        var lines = await ReturnLinesAsync(ctx);
        // Sold quantity per product from the period's sale lines. A product returned but not sold
        // in the range gets 0 as its base.
        var sold = (await ctx.SaleLineFactsAsync()).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qty));
        return lines.GroupBy(l => l.ProductId).Select(g => new
        {
            Product = g.First().Product, Count = g.Select(l => l.ReturnId).Distinct().Count(),
            Qty = g.Sum(l => l.Qty), Amount = g.Sum(l => l.Amount), Sold = sold.GetValueOrDefault(g.Key)
        }).OrderByDescending(x => x.Amount).Select(x =>
            ReportContext.Row(x.Product, x.Count, x.Qty, x.Amount, x.Sold, ReportContext.Pct(x.Qty, x.Sold)));
    }

    /// <summary>The reasons people give when they return goods.</summary>
    public static async Task<IEnumerable<object[]>> ReturnReasonsAsync(ReportContext ctx)
    {
        var lines = await ReturnLinesAsync(ctx);
        // The total covers every return line, so each reason's percentage is its share of all
        // returned value.
        var total = lines.Sum(l => l.Amount);
        // Blank or whitespace reasons are grouped under "-". Other reasons are trimmed, so "
        // Damaged" and "Damaged" merge, but grouping stays case-sensitive.
        return lines.GroupBy(l => string.IsNullOrWhiteSpace(l.Reason) ? "-" : l.Reason.Trim()).Select(g => new
        {
            Key = g.Key, Count = g.Count(), Qty = g.Sum(l => l.Qty), Amount = g.Sum(l => l.Amount)
        }).OrderByDescending(x => x.Amount).Select(x =>
            ReportContext.Row(x.Key, x.Count, x.Qty, x.Amount, ReportContext.Pct(x.Amount, total)));
    }

    // ---- Customer credit and payments -----------------------------------------

    /// <summary>
    /// What each sale left on account: the invoice net, how much the customer paid
    /// toward it (capped at the net) and the balance still outstanding.
    /// </summary>
    public static async Task<IEnumerable<object[]>> ReceivablesAsync(ReportContext ctx)
    {
        var facts = await ctx.SaleFactsAsync();
        // Only sales that left something on account are listed. The paid column is Kept capped at
        // Net with Math.Min.
        return facts.Where(s => s.OnAccount > 0).Select(s =>
            ReportContext.Row(s.InvoiceNo, s.Date, s.Customer, s.User, s.Net, Math.Min(s.Kept, s.Net), s.OnAccount));
    }

    /// <summary>Each payment received, with the invoice, its mode and its reference.</summary>
    public static async Task<IEnumerable<object[]>> PaymentModesAsync(ReportContext ctx)
    {
        var rows = await ctx.Db.InvoicePayments.AsNoTracking()
            .Where(p => p.Invoice.InvoiceDate >= ctx.From && p.Invoice.InvoiceDate < ctx.To)
            .Where(p => !p.IsDeleted && (!p.PaymentModeId.HasValue || (p.PaymentModeId.Value >= 0 && p.PaymentMode != null && p.PaymentMode.IsActive && !p.PaymentMode.IsDeleted)))
            .Select(p => new { p.Invoice.InvoiceNo, p.Invoice.InvoiceDate, Customer = p.Invoice.Customer.Name, p.Mode, Reference = p.BankReference, p.Amount })
            .ToListAsync(ctx.Ct);
        // Newest invoices come first.
        return rows.OrderByDescending(p => p.InvoiceDate).Select(p =>
            ReportContext.Row(p.InvoiceNo, p.InvoiceDate, p.Customer, p.Mode.ToString(), p.Reference, p.Amount));
    }

    // ---- Comparisons ----------------------------------------------------------

    /// <summary>
    /// Revenue by category in the selected range against the equally long range
    /// that ends the day before it.
    /// </summary>
    public static async Task<IEnumerable<object[]>> CategoryComparisonAsync(ReportContext ctx)
    {
        var lines = await ctx.SaleLineFactsAsync();
        var current = lines.GroupBy(l => l.Category).ToDictionary(g => g.Key, g => g.Sum(l => l.Revenue));
        // The range length is in whole days, inclusive of both ends. For example, the 8th to the
        // 14th gives 7, so the previous range is the 1st to the 7th.
        var days = (ctx.P.ToDate.Date - ctx.P.FromDate.Date).Days + 1;
        var p = Clone(ctx.P);
        p.FromDate = ctx.P.FromDate.Date.AddDays(-days);
        p.ToDate = ctx.P.FromDate.Date.AddDays(-1);
        // The shifted parameters go into a separate context, so the caller's context keeps its own
        // range.
        var previousLines = await new ReportContext(ctx.Db, p, ctx.Ct).SaleLineFactsAsync();
        var previous = previousLines.GroupBy(l => l.Category).ToDictionary(g => g.Key, g => g.Sum(l => l.Revenue));
        // The union keeps categories found in only one range, with 0 on the missing side.
        return current.Keys.Union(previous.Keys).OrderBy(k => k).Select(k =>
        {
            var now = current.GetValueOrDefault(k);
            var before = previous.GetValueOrDefault(k);
            return ReportContext.Row(k, now, before, now - before, ReportContext.Pct(now - before, before));
        });
    }

    /// <summary>Net sales per month against the same month one year earlier.</summary>
    public static async Task<IEnumerable<object[]>> YearOverYearSalesAsync(ReportContext ctx)
    {
        // Sales are keyed by the first day of their month.
        var current = (await ctx.SaleFactsAsync()).GroupBy(s => new DateTime(s.Date.Year, s.Date.Month, 1))
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Net));
        var p = Clone(ctx.P);
        p.FromDate = ctx.P.FromDate.AddYears(-1);
        p.ToDate = ctx.P.ToDate.AddYears(-1);
        // Last year's sales get Year + 1 in their key, so each lines up with the same month of the
        // current range in the union below.
        var previous = (await new ReportContext(ctx.Db, p, ctx.Ct).SaleFactsAsync())
            .GroupBy(s => new DateTime(s.Date.Year + 1, s.Date.Month, 1))
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Net));
        return current.Keys.Union(previous.Keys).OrderBy(k => k).Select(k =>
        {
            var now = current.GetValueOrDefault(k);
            var before = previous.GetValueOrDefault(k);
            // Months found in only one of the two ranges still appear, with 0 for the missing
            // year.
            return ReportContext.Row(ReportContext.MonthKey(k), now, before, now - before, ReportContext.Pct(now - before, before));
        });
    }
}
