/*
 * Builds sales and quotation report rows by filtering invoices or quotations for the report
 * context, projecting only the needed columns into one query, then sorting or grouping the loaded
 * rows in memory and shaping each one with ReportContext.Row. Every method reads its filters and
 * cancellation token from the same ReportContext.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class SalesReports
{
    internal static async Task<IEnumerable<object[]>> SalesByDay(ReportContext ctx)
    {
        // Only confirmed invoices within the requested period count, narrowed further by
        // warehouse when one is given.
        var q = ctx.Db.SalesInvoices.AsNoTracking().Where(s => s.Status == InvoiceStatus.Confirmed && s.InvoiceDate >= ctx.From && s.InvoiceDate < ctx.To);
        if (ctx.P.WarehouseId is { } w) q = q.Where(s => s.WarehouseId == w);

        // The time is captured once so every row's aging is measured against the same moment.
        var now = DateTime.Now;
        // A held time takes precedence over the invoice date, and both the ordering and the aging
        // use it.
        var list = await q.Select(s => new { s.InvoiceNo, At = s.HeldAt ?? s.InvoiceDate, Customer = s.Customer.Name,
            User = s.SalesPerson.FullName, Items = s.Lines.Count, s.NetTotal }).ToListAsync(ctx.Ct);
        return list.OrderBy(s => s.At).Select(s => ReportContext.Row(s.InvoiceNo, s.At, s.Customer, s.User, s.Items, s.NetTotal, ReportContext.Aging(s.At, now)));
    }

    internal static async Task<IEnumerable<object[]>> SalesBySalesman(ReportContext ctx)
    {
        // Invoices with no salesperson are pooled under one label rather than dropped.
        var rows = await ctx.Commission().Select(s => new { User = s.SalesPerson != null ? s.SalesPerson.FullName : "(unassigned)",
            s.NetTotal, s.TotalCost, InvoiceDate = s.InvoiceDate }).ToListAsync(ctx.Ct);
        // The last column is net total minus cost, summed per salesperson; invoices of 100/60 and
        // 50/30 give a count of 2, 150 net and 60 margin.
        return rows.GroupBy(r => r.User).OrderByDescending(g => g.Sum(x => x.NetTotal))
            .Select(g => ReportContext.Row(g.Key, g.Count(), g.Sum(x => x.NetTotal), g.Sum(x => x.NetTotal - x.TotalCost)));
    }

    internal static async Task<IEnumerable<object[]>> SalesCardByface(ReportContext ctx)
    {
        // This query is not run here; it becomes a subquery of the payment query below.
        var ids = ctx.Sales().Where(s => s.PaymentMode == PaymentMode.Card).Select(s => s.Id);
        // Rows are per payment, so a card invoice with two payments yields two rows.
        var rows = await ctx.Db.SalesInvoicePayments.AsNoTracking().Where(p => ids.Contains(p.SalesInvoiceId))
            .Select(p => new { p.SalesInvoice.InvoiceNo, p.SalesInvoice.InvoiceDate, Customer = p.SalesInvoice.Customer.Name, p.Mode, p.Reference, p.Amount }).ToListAsync(ctx.Ct);
        return rows.OrderBy(p => p.InvoiceDate).Select(p => ReportContext.Row(p.InvoiceNo, p.InvoiceDate, p.Customer, p.Mode.ToString(), p.Reference, p.Amount));
    }

    internal static async Task<IEnumerable<object[]>> QuotationList(ReportContext ctx)
    {
        var q = ctx.Db.Quotations.AsNoTracking().Where(x => x.QuotationDate >= ctx.From && x.QuotationDate < ctx.To);
        if (ctx.P.CustomerId is { } c) q = q.Where(x => x.CustomerId == c);
        var rows = await q.Select(x => new { x.QuotationNo, x.QuotationDate, x.ValidUntil, Customer = x.Customer.Name, x.Status, x.NetTotal }).ToListAsync(ctx.Ct);
        return rows.OrderBy(x => x.QuotationDate).Select(x => ReportContext.Row(x.QuotationNo, x.QuotationDate, x.ValidUntil, x.Customer, x.Status.ToString(), x.NetTotal));
    }

    internal static async Task<IEnumerable<object[]>> QuotationToOrder(ReportContext ctx)
    {
        var rows = await ctx.Db.Quotations.AsNoTracking().Where(x => x.QuotationDate >= ctx.From && x.QuotationDate < ctx.To)
            .Select(x => new { x.QuotationDate, x.Status, x.NetTotal }).ToListAsync(ctx.Ct);
        // Quotations are bucketed by calendar day, and the third column counts those in that day's
        // bucket whose status is Converted.
        return rows.GroupBy(x => x.QuotationDate.Date).OrderBy(g => g.Key)
            .Select(g => ReportContext.Row(g.Key, g.Count(), g.Count(x => x.Status == QuotationStatus.Converted), g.Sum(x => x.NetTotal)));
    }
}
