/*
 * Builds a VAT summary for a date range. Output VAT comes from completed sales invoices less
 * approved sales returns, and input VAT comes from purchase invoices less approved purchase
 * returns. Each side is grouped by VAT category, and the result ends with output minus input as
 * the net figure. Sales lines pass through TaxInvoiceAllocator so that the invoice-level discount
 * is spread across lines, while return amounts are treated as VAT-inclusive and the VAT is backed
 * out. The four queries run one after another on the same context, each awaited before the next
 * starts.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

// For every status-2 invoice, re-allocate its header discount into each line and
// split Net/VAT with the shared Domain.Pricing allocator.
// Grouped by per-line product VatCategory. Returns are then subtracted by category.
public class VatReportService : IVatReportService
{
    private readonly RetailPosDbContext _db;
    public VatReportService(RetailPosDbContext db) => _db = db;

    public async Task<VatSummaryDto> GetVatSummaryAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
    {
        // Both bounds are midnight-aligned, so a toDate at 15:30 still covers that whole day,
        // because the upper bound is the following midnight and is compared with `<`.
        var from = fromDate.Date;
        var toExclusive = toDate.Date.AddDays(1);

        // The cast to bool? makes a missing settings row yield null, which falls back to
        // VAT-exclusive prices.
        var includedFlag = await _db.ZatcaSettings.AsNoTracking()
            .Select(z => (bool?)z.PricesIncludeVat).FirstOrDefaultAsync(ct);
        bool inclusive = includedFlag ?? false;

        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Lines).ThenInclude(l => l.Product).ThenInclude(p => p.TaxRate)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < toExclusive
                        && i.Status == SalesInvoiceStatus.Completed) // VAT is recognized only on completed invoices
            .ToListAsync(ct);

        var rows = new List<(VatCategory Cat, decimal Taxable, decimal Vat)>();
        foreach (var inv in invoices)
        {
            // The allocator's output is read back by position, so this filtered and ordered list
            // must be the same one passed to Allocate. Lines with zero or negative Qty are
            // dropped. An invoice with no positive lines is skipped entirely, so its header
            // discount is never allocated.
            var sales = inv.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
            if (sales.Count == 0) continue;

            var alloc = TaxInvoiceAllocator.Allocate(
                sales.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
                inv.DiscountAmount, inclusive);

            for (int i = 0; i < sales.Count; i++)
                rows.Add((sales[i].Product?.TaxRate?.VatCategory ?? VatCategory.Standard,
                          alloc.Lines[i].Net, alloc.Lines[i].Vat));
        }

        // Approved sales returns, netted out of sales by category.
        var returnLines = await _db.SalesReturnLines.AsNoTracking()
            .Where(l => l.SalesReturn.ReturnDate >= from && l.SalesReturn.ReturnDate < toExclusive
                        && (int)l.SalesReturn.ApprovalStatus == 1) // Approved
            .Select(l => new { l.Amount, l.SalesInvoiceLine.TaxPct,
                               Category = l.SalesInvoiceLine.Product.TaxRate != null
                               ? l.SalesInvoiceLine.Product.TaxRate.VatCategory : VatCategory.Standard })
            .ToListAsync(ct);
        foreach (var r in returnLines)
        {
            // The return Amount is treated as VAT-inclusive. For example, 115 at 15% gives a net
            // of 100 and VAT of 15, and both are stored as negatives.
            decimal net = r.TaxPct == 0m ? r.Amount : r.Amount / (1m + r.TaxPct / 100m);
            rows.Add((r.Category, -net, -(r.Amount - net)));
        }

        // Rounding to 2 places happens after summing each category, not per line. Categories are
        // ordered by their name string.
        var cats = rows.GroupBy(r => r.Cat).Select(g => new VatCategoryAmountDto(
            g.Key.ToString(), Math.Round(g.Sum(r => r.Taxable), 2), Math.Round(g.Sum(r => r.Vat), 2)))
            .OrderBy(c => c.Category).ToList();

        // Purchase invoices — VAT recognized at purchase time.
        var purchaseLines = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoice.InvoiceDate >= from && l.PurchaseInvoice.InvoiceDate < toExclusive
                        && (int)l.PurchaseInvoice.Status != 3)
            .Select(l => new { l.Qty, l.UnitCost, l.DiscountPct, l.TaxPct,
                Category = l.Product.TaxRate != null
                           ? l.Product.TaxRate.VatCategory : VatCategory.Standard })
            .ToListAsync(ct);
        var purchaseRows = purchaseLines.Select(r =>
        {
            // Purchase prices are treated as VAT-exclusive. For example, Qty 2 at 50 with a 10%
            // discount gives a net of 90, and VAT at 15% is 13.5.
            decimal net = r.Qty * r.UnitCost - (r.Qty * r.UnitCost) * (r.DiscountPct / 100m);
            return (Cat: r.Category, Taxable: net, Vat: net * (r.TaxPct / 100m));
        }).ToList();

        // Purchase returns — subtract from purchase totals.
        var purchaseReturnLines = await _db.PurchaseReturnLines.AsNoTracking()
            .Where(l => l.PurchaseReturn.ReturnDate >= from && l.PurchaseReturn.ReturnDate < toExclusive
                        && (int)l.PurchaseReturn.ApprovalStatus == 1)
            .Select(l => new { Gross = l.ReturnQty * l.Rate,
                               // Find matching TaxPct from the original purchase invoice line
                               TaxPct = l.PurchaseReturn.PurchaseInvoice.Lines
                                   .Where(pl => pl.ProductId == l.ProductId)
                                   .Select(pl => (decimal?)pl.TaxPct).FirstOrDefault() ?? 0m,
                               Category = l.Product.TaxRate != null
                                   ? l.Product.TaxRate.VatCategory : VatCategory.Standard })
            .ToListAsync(ct);
        foreach (var pr in purchaseReturnLines)
        {
            // TaxPct is taken from the first line on the source invoice with the same product. If
            // there is no match it is 0, and the whole gross is counted as net.
            decimal net = pr.TaxPct == 0m ? pr.Gross : pr.Gross / (1m + pr.TaxPct / 100m);
            purchaseRows.Add((pr.Category, -net, -(pr.Gross - net)));
        }

        var purchaseCats = purchaseRows.GroupBy(r => r.Cat).Select(g => new VatCategoryAmountDto(
            g.Key.ToString(), Math.Round(g.Sum(r => r.Taxable), 2), Math.Round(g.Sum(r => r.Vat), 2)))
            .OrderBy(c => c.Category).ToList();

        // The totals are summed from the already rounded category values, so they agree with the
        // listed rows.
        decimal taxable = cats.Sum(c => c.TaxableAmount);
        decimal vat = cats.Sum(c => c.VatAmount);
        decimal purchaseTaxable = purchaseCats.Sum(c => c.TaxableAmount);
        decimal purchaseVat = purchaseCats.Sum(c => c.VatAmount);

        // The reported end is toDate's date rather than the exclusive bound. The final argument is
        // output VAT minus input VAT.
        return new VatSummaryDto(from, toDate.Date, cats, taxable, vat, purchaseCats, purchaseTaxable, purchaseVat, vat - purchaseVat);
    }
}
