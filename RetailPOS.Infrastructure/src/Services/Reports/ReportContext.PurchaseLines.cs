using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal sealed partial class ReportContext
{
    public async Task<List<PurchaseLineFact>> PurchaseLineFactsAsync()
    {
        // Date/supplier/payment filters live on the parent invoice; resolve the
        // matching invoice ids first, then pull their lines with product attributes inline.
        var invoices = Purchases();
        // The invoice filter stays an IQueryable, so the id subquery is translated into SQL and
        // the invoice ids never round-trip to the client.
        var q = Db.PurchaseInvoiceLines.AsNoTracking().Where(l => invoices.Select(p => p.Id).Contains(l.PurchaseInvoiceId));
        if (P.ProductId is { } pid) q = q.Where(l => l.ProductId == pid);
        if (P.CategoryId is { } cid) q = q.Where(l => l.Product.CategoryId == cid);
        if (P.BrandId    is { } bid) q = q.Where(l => l.Product.BrandId == bid);
        // Projection runs in SQL; the positional record is built afterwards in memory, and the
        // sort by date is also applied in memory on the materialised list.
        return (await q.Select(l => new
        {
            l.PurchaseInvoiceId,
            l.PurchaseInvoice.InvoiceNo,
            l.PurchaseInvoice.InvoiceDate,
            l.PurchaseInvoice.SupplierId,
            Supplier = l.PurchaseInvoice.Supplier.Name,
            l.ProductId,
            l.Product.Code,
            l.Product.Name,
            Category = l.Product.Category.Name,
            Unit = l.Unit != null ? l.Unit.Abbreviation : "",
            l.Qty,
            l.UnitCost,
            l.DiscountPct,
            l.TaxPct,
        }).ToListAsync(Ct))
        .Select(l => new PurchaseLineFact(l.PurchaseInvoiceId, l.InvoiceNo, l.InvoiceDate, l.SupplierId, l.Supplier, l.ProductId, l.Code, l.Name, l.Category, l.Unit, l.Qty, l.UnitCost, l.DiscountPct, l.TaxPct))
        .OrderBy(l => l.Date)
        .ToList();
    }

    /// <summary>
    /// Sum of (ledger quantity × the inventory-layer cost it was costed at) per
    /// (PurchaseInvoiceId, ProductId) — the stock actually moved for each purchase
    /// line, valued at the cost figure the inventory report uses. Anchored on the
    /// ledger rather than the layer so the return is attributed to the invoice
    /// being reported on, not to whichever invoice happened to be consumed when
    /// the layers were costed in bulk.
    /// </summary>
    private async Task<Dictionary<(int InvoiceId, int ProductId), decimal>> PurchaseLineLayerValuesAsync(IReadOnlyCollection<int> invoiceIds)
    {
        // Keys are (ReferenceId, ProductId), so a product with no ledger rows for an invoice is
        // simply absent, not zero.
        var byLine = new Dictionary<(int, int), decimal>();
        // Chunked so a single `.Contains()` this large doesn't overflow
        // SQLite's bound-variable limit on unfiltered date ranges.
        foreach (var chunk in invoiceIds.Chunk(500))
        {
            // Materialised to a list so the query sees a plain collection it can turn into an IN
            // list; each chunk holds at most 500 ids.
            var ids = chunk.ToList();
            var rows = await Db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.PurchaseInvoice && ids.Contains(e.ReferenceId))
                .Select(e => new { e.ReferenceId, e.ProductId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction })
                .ToListAsync(Ct);
            foreach (var r in rows)
            {
                var key = (r.ReferenceId, r.ProductId);
                // Rows for the same invoice and product accumulate, so several ledger movements
                // against one purchase line, including negative ones, collapse into a single net
                // value for that key.
                byLine[key] = byLine.GetValueOrDefault(key) + r.QuantityChangeBaseUnit * r.UnitCostAtTransaction;
            }
        }
        // Stock issued back against this invoice — restoring inventory on a purchase
        // return — is already a negative QuantityChangeBaseUnit row, so it nets
        // against the purchase it reversed.
        return byLine;
    }

    // --------------------------------------------------------------- sales facts

#if LEGACY_DUPLICATE // another data model (SaleInvoiceLines, cashier/salesperson SaleFact); ReportService.Sales.cs builds the sale lines
    private async Task<List<SaleFact>> SaleLineFactsAsync()
    {
        var invoices = Sales();
        IQueryable<SaleInvoiceLine> q = Db.SaleInvoiceLines.AsNoTracking().Where(l => invoices.Select(s => s.Id).Contains(l.SaleInvoiceId));
        if (P.ProductId is { } pid) q = q.Where(l => l.ProductId == pid);
        if (P.CategoryId is { } cid) q = q.Where(l => l.Product.CategoryId == cid);
        if (P.BrandId is { } bid) q = q.Where(l => l.Product.BrandId == bid);

        // Invoice discount fields repeat on every line of the same invoice, so each line carries
        // what it needs for apportionment without a second query.
        var lines = await q.Select(l => new
        {
            l.SaleInvoiceId, l.SaleInvoice.InvoiceNo, l.SaleInvoice.InvoiceDate,
            l.SaleInvoice.CashierId, l.SaleInvoice.ShiftId, l.SaleInvoice.SalespersonId,
            l.SaleInvoice.PaymentMode,
            l.SaleInvoice.InvoiceDiscountValue, l.SaleInvoice.InvoiceDiscountType, l.SaleInvoice.LinesTotal,
            l.ProductId, l.Product.Code, l.Product.Name, Category = l.Product.Category.Name,
            Unit = l.Unit != null ? l.Unit.Abbreviation : "",
            Qty = l.Qty, l.UnitPrice, LineDiscount = l.DiscountValue, l.TaxPct, l.LineSubtotal, LineTotal = l.LineTotal,
            l.IsFree,
        }).ToListAsync(Ct);

        // Invoice-level discount is apportioned across lines pro rata to each line's
        // post-line-discount subtotal. Invoices with no lines, or whose lines sum to
        // zero, simply receive no apportionment.
        var lineSum = lines
            .GroupBy(x => x.SaleInvoiceId)
            .ToDictionary(g => g.Key, g => g.First().LinesTotal);

        // Query filters are ignored so that a cashier who no longer passes the default filter
        // still resolves to a name on older invoices.
        var cashiersById = await Db.Users.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName, Ct);
        var salespeopleById = await Db.Employees.AsNoTracking().ToDictionaryAsync(e => e.Id, e => e.FullName, Ct);

        return lines.Select(l =>
        {
            // Recomputed from the stored subtotal and line discount rather than read, so the
            // pre-discount figure always equals LineSubtotal minus DiscountValue even where the
            // stored columns disagree.
            var preLineTotal = l.LineSubtotal - l.LineDiscount;
            var postLineTotal = l.LineTotal;

            // The business meaning of "invoice-level discount apportionment" (AT-26):
            // subtract the invoice discount once, after line discounts, spread
            // pro rata by each line's post-line-discount subtotal (equivalently
            // LineSubtotal - LinesTotal, since LinesTotal is already the net of all
            // line discounts). New invoices store InvoiceDiscountValue as a net
            // BHD amount (even for a "%" discount) — never discount_amount = pct% × LinesTotal.
            var invoiceLevelApportionment = lineSum.TryGetValue(l.SaleInvoiceId, out var sum) && sum > 0
                ? l.InvoiceDiscountValue * (postLineTotal / sum)
                : 0m;

            // A cashier or salesperson id with no matching row yields a null name instead of
            // throwing; a null SalespersonId skips the lookup entirely.
            return new SaleFact(l.SaleInvoiceId, l.InvoiceNo, l.InvoiceDate,
                l.CashierId, cashiersById.GetValueOrDefault(l.CashierId), l.ShiftId,
                l.SalespersonId, l.SalespersonId is int sid ? salespeopleById.GetValueOrDefault(sid) : null,
                l.ProductId, l.Code, l.Name, l.Category, l.Unit,
                l.Qty, l.UnitPrice, l.LineDiscount, l.TaxPct, preLineTotal, postLineTotal,
                invoiceLevelApportionment, l.IsFree, l.PaymentMode);
        }).OrderBy(s => s.Date).ToList();
    }
#endif
}
