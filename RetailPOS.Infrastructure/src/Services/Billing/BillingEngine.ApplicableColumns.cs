using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    // Selected columns that apply to the view (ledger or row level) and to the business type.
    private static List<BillColumn> ApplicableColumns(IEnumerable<BillColumn> selection, BillingDefinition def,
        bool ledger, string businessType)
    {
        // A column shows in the ledger view only when InLedger is set; in row views its Levels
        // must contain the definition's row level. In both cases it must also apply to the
        // business type.
        bool Applies(BillColumnDefDto c) =>
            (ledger ? c.InLedger : c.Levels.Contains(def.Rows)) && c.AppliesTo(businessType);

        // Selected keys missing from the catalog are dropped, and the selection order is kept.
        return selection
            .Where(c => BillingCatalog.ColumnByKey.TryGetValue(c.Key, out var d) && Applies(d))
            .ToList();
    }

#if LEGACY_DUPLICATE // another version of LoadDocumentsAsync (BillingEngine.cs), with lines kept apart under other names
    // Completed sales invoices of the given customers in [from, toExcl), fetched in chunks, with their lines.
    private async Task<(List<DocFact> Docs, Dictionary<int, List<LineFact>> Lines)> LoadDocumentsAsync(
        IReadOnlyList<int> customerIds, DateTime from, DateTime toExcl, Dictionary<int, PartyX> parties)
    {
        // ---------------- headers (AsNoTracking + projection) ----------------
        var fetchHeaders = (List<int> chunk) => _db.SalesInvoices.AsNoTracking()
            .Where(s => chunk.Contains(s.CustomerId) && s.Status == SalesStatus.Completed
                && s.InvoiceDate >= from && s.InvoiceDate < toExcl)
            .Select(s => new {
                s.Id, s.InvoiceNo, s.InvoiceDate, s.CustomerId, s.WarehouseId,
                Warehouse = s.Warehouse != null ? s.Warehouse.Name : "",
                SalesPerson = s.SalesPerson != null ? s.SalesPerson.FullName : "",
                s.PaymentMode, s.NetTotal, s.TaxAmount, s.DiscountAmount,
                Paid = s.AmountPaid - s.ChangeGiven, s.Notes })
            .ToListAsync(_ct);

        // Every invoice's CustomerId comes from customerIds, so parties must hold all of those
        // ids; a missing one makes the indexer throw KeyNotFoundException.
        var docs = new List<DocFact>();
        // Customer ids are sent in chunks of 2000 so each Contains list stays a bounded set of SQL
        // parameters; SQL Server rejects a command with more than 2100 parameters. An empty
        // customer list runs no query and yields no documents.
        foreach (var chunk in Chunks(customerIds, 2000))
            docs.AddRange((await fetchHeaders(chunk)).Select(h => new DocFact {
                Id = h.Id, No = h.InvoiceNo, Date = h.InvoiceDate, CustomerId = h.CustomerId, WarehouseId = h.WarehouseId,
                Warehouse = h.Warehouse, SalesPerson = h.SalesPerson, Mode = h.PaymentMode.ToString(),
                Net = h.NetTotal, Tax = h.TaxAmount, Discount = h.DiscountAmount, Paid = h.Paid, Notes = h.Notes,
                Party = parties[h.CustomerId] }));

        // ---------------- lines in batch, grouped by invoice ----------------
        var fetchLines = (List<int> chunk) => _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => chunk.Contains(l.SalesInvoiceId))
            .Select(l => new {
                l.Id, l.SalesInvoiceId, l.ProductId, ProductCode = l.Product.Code, Product = l.Product.Name,
                l.Product.NameArabic, l.Product.NameUrdu, l.Product.CategoryId,
                Category = l.Product.Category != null ? l.Product.Category.Name : "",
                Unit = l.Unit != null ? l.Unit.Abbreviation : "",
                l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, l.LineTotal,
                Batch = l.ProductBatch != null ? l.ProductBatch.BatchNo : null,
                Expiry = l.ProductBatch != null ? l.ProductBatch.ExpiryDate : null })
            .ToListAsync(_ct);

        var lines = new Dictionary<int, List<LineFact>>();
        // Lines are fetched by invoice id, again 2000 per query. Each invoice's lines come back in
        // a single chunk, so assigning the group to lines[g.Key] never overwrites lines loaded by
        // an earlier chunk. Invoices without lines get no dictionary entry.
        foreach (var chunk in Chunks(docs.Select(d => d.Id).ToList(), 2000))
            foreach (var g in (await fetchLines(chunk)).GroupBy(x => x.SalesInvoiceId))
                lines[g.Key] = g.Select(x => new LineFact {
                    Id = x.Id, DocId = x.SalesInvoiceId, ProductId = x.ProductId, Code = x.ProductCode, Name = x.Product,
                    NameAr = x.NameArabic, NameUrdu = x.NameUrdu, CatId = x.CategoryId, Category = x.Category, Unit = x.Unit,
                    Qty = x.Qty, Rate = x.UnitPrice, DiscPct = x.DiscountPct, TaxPct = x.TaxPct, Amount = x.LineTotal,
                    Batch = x.Batch, Expiry = x.Expiry }).ToList();

        return (docs, lines);
    }
#endif

    /// <summary>
    /// Yields lists of at most size items; with 4500 ids and size 2000 it yields 2000, 2000, 500.
    /// </summary>
    static IEnumerable<List<int>> Chunks(IReadOnlyList<int> source, int size) {
        for (int i = 0; i < source.Count; i += size)
            yield return source.Skip(i).Take(size).ToList();
    }
}
