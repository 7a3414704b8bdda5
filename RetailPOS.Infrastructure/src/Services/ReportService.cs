/*
 * Assembles the reports dashboard for a date range from posted sales invoices, non-cancelled
 * purchase invoices and the lines of posted sales invoices. GetDashboardAsync widens the end date
 * to an exclusive bound and hands the same [from, to) window to four private queries. Each query
 * loads rows untracked and aggregates them in memory into totals, a top-ten product list or a
 * per-day series.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ReportService : IReportService
{
    private readonly RetailPosDbContext _db;

    public ReportService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<ReportsDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Normalise: start of from-date → start of (to-date + 1 day) so the whole day is included
        var toDateInclusive = toDate.Date.AddDays(1);

        // Run one after another because they share the single DbContext, which allows only one
        // operation at a time.
        var salesSummary = await GetSalesSummaryAsync(fromDate, toDateInclusive, ct);
        var purchaseSummary = await GetPurchaseSummaryAsync(fromDate, toDateInclusive, ct);
        var topProducts = await GetTopProductsAsync(fromDate, toDateInclusive, ct);
        var salesTrend = await GetDailySalesTrendAsync(fromDate, toDateInclusive, ct);

        return new ReportsDashboardDto(salesSummary, purchaseSummary, topProducts, salesTrend);
    }

    private async Task<SalesSummaryDto> GetSalesSummaryAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var invoices = await _db.SalesInvoices
            .AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Posted && i.InvoiceDate >= from && i.InvoiceDate < to)
            .ToListAsync(ct);

        // With no posted invoices every figure is zero, which also keeps the average below from
        // dividing by zero.
        if (invoices.Count == 0)
            return new SalesSummaryDto(0, 0, 0, 0, 0);

        var netTotal = invoices.Sum(i => i.NetTotal);
        var taxTotal = invoices.Sum(i => i.TaxAmount);
        var discountTotal = invoices.Sum(i => i.DiscountAmount);
        var count = invoices.Count;
        // Mean net total per invoice, e.g. two invoices netting 150 and 250 give 400 / 2 = 200.
        var averageBill = netTotal / count;

        return new SalesSummaryDto(netTotal, taxTotal, discountTotal, count, averageBill);
    }

    private async Task<PurchaseSummaryDto> GetPurchaseSummaryAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var invoices = await _db.PurchaseInvoices
            .AsNoTracking()
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < to && i.Status != PurchaseInvoiceStatus.Cancelled)
            .ToListAsync(ct);

        // Same zero result and division guard as the sales summary, here over purchase totals.
        if (invoices.Count == 0)
            return new PurchaseSummaryDto(0, 0, 0);

        var totalAmount = invoices.Sum(i => i.TotalAmount);
        var count = invoices.Count;
        var averageBill = totalAmount / count;

        return new PurchaseSummaryDto(totalAmount, count, averageBill);
    }

    private async Task<IReadOnlyList<TopProductDto>> GetTopProductsAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var lines = await _db.SalesInvoiceLines
            .AsNoTracking()
            .Include(l => l.Product)
            .Where(l => l.SalesInvoice.Status == SalesInvoiceStatus.Posted
                && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate < to)
            .ToListAsync(ct);

        // Product names are the group key, so lines without a loaded product pool under Unknown
        // and same-named products combine; ranking is by quantity times unit price, keeping the
        // ten largest.
        return lines
            .GroupBy(l => l.Product != null ? l.Product.Name : "Unknown")
            .Select(g => new TopProductDto(
                g.Key,
                g.Sum(l => l.Qty),
                g.Sum(l => l.Qty * l.UnitPrice)))
            .OrderByDescending(p => p.Revenue)
            .Take(10)
            .ToList();
    }

    private async Task<IReadOnlyList<DailyTotalDto>> GetDailySalesTrendAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var invoices = await _db.SalesInvoices
            .AsNoTracking()
            .Where(i => i.Status == SalesInvoiceStatus.Posted && i.InvoiceDate >= from && i.InvoiceDate < to)
            .ToListAsync(ct);

        // Only days with at least one posted invoice appear, in date order.
        return invoices
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new DailyTotalDto(g.Key, g.Sum(i => i.NetTotal)))
            .OrderBy(d => d.Date)
            .ToList();
    }
}
