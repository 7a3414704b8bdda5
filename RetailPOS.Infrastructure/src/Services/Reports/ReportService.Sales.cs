using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

// Shared context for the line-level sales reports: the same filters, the same per-invoice head
// figures and an optional (invoice, product) cost lookup.
internal sealed partial class ReportContext
{
    // Per-run state BuildAsync fills for ToFact: invoice head (net ex VAT, sum of line totals),
    // the (invoice, product) cost and the (invoice, product) quantity the cost is spread over.
    private Dictionary<int, (decimal NetExTax, decimal LinesTotal)> heads = new();
    private Dictionary<(int InvoiceId, int ProductId), decimal> costs = new();
    private Dictionary<(int SalesInvoiceId, int ProductId), decimal> qtyByInvoiceProduct = new();

    /// <summary>One row per sale line of the period's issued sales, with its revenue and cost.</summary>
    public Task<List<SaleLineFact>> SaleLineFactsAsync(bool withCost = true) => BuildAsync(withCost);

    /// <summary>Cost the sales took out of stock (the stock ledger's out-movements at their cost), by invoice and product.</summary>
    public async Task<Dictionary<(int InvoiceId, int ProductId), decimal>> SaleCostByInvoiceProductAsync(
        IReadOnlyCollection<int> invoiceIds)
    {
        var map = new Dictionary<(int InvoiceId, int ProductId), decimal>();
        foreach (var chunk in invoiceIds.Chunk(500))
        {
            var ids = chunk.ToList();
            var rows = await Db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ReferenceType == StockReferenceType.SaleInvoice && ids.Contains(e.ReferenceId))
                .Select(e => new { e.ReferenceId, e.ProductId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction })
                .ToListAsync(Ct);
            foreach (var r in rows)
                map[(r.ReferenceId, r.ProductId)] = map.GetValueOrDefault((r.ReferenceId, r.ProductId))
                    - r.QuantityChangeBaseUnit * r.UnitCostAtTransaction;
        }
        return map;
    }

    // Revenue is the line's share of its invoice's net ex VAT (so the invoice discount and rounding
    // are spread by line total); cost is the line's share of the (invoice, product) cost by quantity.
    private SaleLineFact ToFact(dynamic r)
    {
        int invoiceId = r.SalesInvoiceId, productId = r.ProductId;
        decimal lineTotal = r.LineTotal, qty = r.Qty, taxPct = r.TaxPct;
        var head = heads.GetValueOrDefault(invoiceId);
        var revenue = head.LinesTotal == 0 ? 0m : Math.Round(head.NetExTax * lineTotal / head.LinesTotal, 2);
        var qtyAll = qtyByInvoiceProduct.GetValueOrDefault((invoiceId, productId));
        var cost = qtyAll == 0 ? 0m : Math.Round(costs.GetValueOrDefault((invoiceId, productId)) * qty / qtyAll, 2);
        var lineTax = Math.Round(lineTotal * taxPct / (100m + taxPct), 2);
        return new SaleLineFact(invoiceId, (string)r.InvoiceNo, (DateTime)r.InvoiceDate,
            (int)r.CustomerId, (string?)r.Customer ?? "(Walk-in)", (int)r.SalesPersonUserId, (string?)r.User ?? "-",
            productId, (string)r.ProductCode, (string)r.Product, (int)r.CategoryId, (string?)r.Category ?? "-",
            (string)r.Brand, (string)r.Unit, qty, (decimal)r.UnitPrice, (decimal)r.DiscountPct, taxPct, lineTotal, lineTax,
            revenue, cost, (decimal)r.ListPrice, (decimal)r.MinPrice, (string?)r.GenericName ?? "",
            (string?)r.Manufacturer ?? "", (DrugSchedule)r.DrugSchedule);
    }

    // withCost: when true the (invoice, product) sale cost is looked up; otherwise the cost map stays empty.
    public async Task<List<SaleLineFact>> BuildAsync(bool withCost)
    {
        var invoices = Sales();
        // Lines are limited to the invoices Sales() returns, run as a subquery.
        var lines = Db.SalesInvoiceLines.AsNoTracking().Where(l => invoices.Select(s => s.Id).Contains(l.SalesInvoiceId));
        if (P.ProductId is int pid)  lines = lines.Where(l => l.ProductId == pid);
        if (P.CategoryId is int cid) lines = lines.Where(l => l.Product.CategoryId == cid);
        if (P.BrandId is int bid)    lines = lines.Where(l => l.Product.BrandId == bid);
        var rows = await lines.Select(l => new
        {
            l.Id, l.SalesInvoiceId, InvoiceNo = l.SalesInvoice.InvoiceNo, InvoiceDate = l.SalesInvoice.InvoiceDate,
            CustomerId = l.SalesInvoice.CustomerId, Customer = l.SalesInvoice.Customer.Name,
            SalesPersonUserId = l.SalesInvoice.SalesPersonUserId, User = l.SalesInvoice.SalesPerson.FullName,
            l.ProductId, ProductCode = l.Product.Code, Product = l.Product.Name,
            CategoryId = l.Product.CategoryId, Category = l.Product.Category.Name,
            Brand = l.Product.Brand != null ? l.Product.Brand.Name : "",
            Unit = l.Unit != null ? l.Unit.Abbreviation : "",
            l.Qty, l.UnitPrice, l.DiscountPct, TaxPct = l.TaxPct, l.LineTotal, ListPrice = l.Product.SalePrice, MinPrice = l.Product.MinSalePrice,
            GenericName = l.Product.GenericName, Manufacturer = l.Product.Manufacturer, DrugSchedule = l.Product.DrugSchedule
        }).ToListAsync(Ct);
        // With no matching lines, heads, costs and quantities are left as they were and an empty
        // list comes back.
        if (rows.Count == 0) return new();

        // Per-invoice head net (excluding VAT) and the sum of all its line totals, computed ONCE per
        // invoice over its full line set — not per replayed line.
        var ids = rows.Select(r => r.SalesInvoiceId).Distinct().ToList();
        this.heads = new();
        // Ids go in chunks of 500 to keep each IN list bounded; heads accumulate across chunks.
        foreach (var part in ids.Chunk(500))
        {
            var idList = part.ToList();
            // Head figures are read for every invoice in the chunk, not only the filtered lines,
            // so the net and line total cover the whole invoice.
            var heads = await Db.SalesInvoices.AsNoTracking().Where(s => idList.Contains(s.Id))
                .Select(s => new { s.Id, s.NetTotal, s.TaxAmount }).ToListAsync(Ct);
            // All lines of each invoice are summed here, ignoring product, category and brand
            // filters, so one invoice's total never depends on which lines matched.
            var netSale = await Db.SalesInvoiceLines.AsNoTracking().Where(l => idList.Contains(l.SalesInvoiceId))
                .Select(l => new { l.SalesInvoiceId, l.LineTotal }).ToListAsync(Ct);
            var saleByInv = netSale.GroupBy(t => t.SalesInvoiceId).ToDictionary(g => g.Key, g => g.Sum(x => x.LineTotal));
            foreach (var h in heads)
                this.heads[h.Id] = (h.NetTotal - h.TaxAmount, saleByInv.GetValueOrDefault(h.Id));
        }

        // Cost lookup only when the caller needs cost.
        if (withCost)
        {
            this.costs = await SaleCostByInvoiceProductAsync(ids);
        }
        else this.costs = new(); // empty: every lookup on it short-circuits in ToFact
        // Quantities are summed per (invoice, product) over filtered rows only, so a product on
        // two lines of one invoice counts both.
        this.qtyByInvoiceProduct = rows.GroupBy(r => (r.SalesInvoiceId, r.ProductId))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Qty));

        return rows.Select(r => this.ToFact(r)).OrderBy(r => r.Date).ToList();
    }
}
