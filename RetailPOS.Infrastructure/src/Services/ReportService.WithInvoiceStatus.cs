/*
 * Builds the reports dashboard for a date range from four read-only queries: paid sales totals
 * with non-rejected returns, non-cancelled purchase totals, the ten best-selling products and a
 * per-day sales trend. GetDashboardAsync turns the end date into an exclusive bound and gives each
 * private query the same [from, to) window. Each query loads its rows untracked and aggregates
 * them in memory.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class ReportService : IReportService
{
    private readonly RetailPosDbContext _db;
    public ReportService(RetailPosDbContext db) { _db = db; }

    public async Task<ReportsDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Moves the end to midnight after toDate, so a toDate at any time of day covers that whole
        // day under the < to checks; fromDate is used as passed, time of day included.
        var toInclusive = toDate.Date.AddDays(1);

        // Awaited in turn because all four queries share the one DbContext, which does not allow
        // overlapping operations.
        var salesSummary = await GetSalesSummaryAsync(fromDate, toInclusive, ct);
        var purchaseSummary = await GetPurchaseSummaryAsync(fromDate, toInclusive, ct);
        var topProducts = await GetTopProductsAsync(fromDate, toInclusive, ct);
        var dailyTrend = await GetDailySalesTrendAsync(fromDate, toInclusive, ct);

        return new ReportsDashboardDto(salesSummary, purchaseSummary, topProducts, dailyTrend);
    }

    private async Task<SalesSummaryDto> GetSalesSummaryAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // 1. Fetch gross paid invoices
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Paid &&
                        i.InvoiceDate >= from && i.InvoiceDate < to)
            .ToListAsync(ct);

        // 2. Fetch returns that were not rejected in the same date range
        var returnsAmounts = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.ApprovalStatus != ReturnApprovalStatus.Rejected &&
                        r.ReturnDate >= from && r.ReturnDate < to)
            .Select(r => r.RefundAmount)
            .ToListAsync(ct);

        // Summed before the empty check, so returns in the window are still reported when no paid
        // invoices fall in it; they match by return date alone, not by these invoices.
        var totalReturns = returnsAmounts.Sum();

        if (invoices.Count == 0)
        {
            return new SalesSummaryDto(0m, 0m, 0m, 0, 0m, totalReturns);
        }

        // Example: paid invoices netting 100, 200 and 300 give revenue 600 and an average of 200;
        // the empty check above keeps the division from having a zero count.
        var totalRevenue = invoices.Sum(i => i.NetTotal);

        return new SalesSummaryDto(
            totalRevenue,
            invoices.Sum(i => i.TaxAmount),
            invoices.Sum(i => i.DiscountAmount),
            invoices.Count,
            totalRevenue / invoices.Count,
            totalReturns);
    }

    private async Task<PurchaseSummaryDto> GetPurchaseSummaryAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var invoices = await _db.PurchaseInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < to &&
                        i.Status != PurchaseInvoiceStatus.Cancelled)
            .ToListAsync(ct);

        if (invoices.Count == 0)
        {
            return new PurchaseSummaryDto(0m, 0, 0m);
        }

        var total = invoices.Sum(i => i.TotalAmount);
        return new PurchaseSummaryDto(total, invoices.Count, total / invoices.Count);
    }

    private async Task<IReadOnlyList<TopProductDto>> GetTopProductsAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Include(l => l.Product)
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Paid &&
                        l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate < to)
            .ToListAsync(ct);

        // Grouping is by product name, so lines with no loaded product merge under Unknown and
        // same-named products merge too; revenue is line quantity times unit price, and only the
        // ten highest remain.
        var grouped = lines.GroupBy(l => l.Product != null ? l.Product.Name : "Unknown")
            .Select(g => new TopProductDto(g.Key, g.Sum(l => l.Qty), g.Sum(l => l.Qty * l.UnitPrice)))
            .OrderByDescending(p => p.Revenue)
            .Take(10)
            .ToList();

        return grouped;
    }

    private async Task<IReadOnlyList<DailyTotalDto>> GetDailySalesTrendAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Paid &&
                        i.InvoiceDate >= from && i.InvoiceDate < to)
            .ToListAsync(ct);

        // Days without a paid invoice are left out of the trend rather than listed as zero.
        var grouped = invoices.GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new DailyTotalDto(g.Key, g.Sum(i => i.NetTotal)))
            .OrderBy(d => d.Date)
            .ToList();

        return grouped;
    }
}
