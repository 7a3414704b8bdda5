/*
 * Answers three pharmacy stock questions from the database: which on-hand batches are near or past
 * expiry, what a warehouse should reorder, and what dispensing labels a sale needs. Each public
 * method reads with AsNoTracking, pulls the related rows in a few set-based queries, and then
 * joins and shapes them in memory into DTOs, so nothing is written. Two private static helpers sit
 * alongside them: one trims and cuts optional text, and the other prices one unit of a drug from
 * its sales-unit price or from a fixed unit price.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    /// <summary>Batches on hand that expire within <paramref name="daysAhead"/> days, soonest first.</summary>
    public async Task<IReadOnlyList<ExpiryBatchDto>> GetExpiryListAsync(
        int daysAhead, bool includeExpired = true, CancellationToken ct = default)
    {
        var today = DateTime.Today;
        // The window ends at midnight today plus daysAhead; a negative value counts as zero, so
        // the list then holds only batches that expire today or have already expired.
        var until = today.AddDays(Math.Max(0, daysAhead));
        // Only batches with stock left and a known expiry date qualify; when includeExpired is
        // false, batches dated before today are dropped.
        var batches = await _db.ProductBatches.AsNoTracking()
            .Where(b => b.QuantityOnHandBaseUnit > 0 && b.ExpiryDate != null && b.ExpiryDate <= until
                        && (includeExpired || b.ExpiryDate >= today))
            .Select(b => new
            {
                b.Id, b.ProductId, ProductName = b.Product!.Name, b.BatchNo, b.ExpiryDate,
                b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt, ProductCost = b.Product.CostPrice,
                BaseUnit = b.Product.BaseUnit!.Abbreviation, b.Product.RackLocation,
            })
            .ToListAsync(ct);
        // The batch ids feed an IN filter, so the supplier lookup is one query rather than one per
        // batch.
        var ids = batches.Select(b => b.Id).ToList();
        // The purchase that brought each batch in: its supplier and invoice.
        var sources = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.ProductBatchId != null && ids.Contains(l.ProductBatchId.Value))
            .Select(l => new
            {
                BatchId = l.ProductBatchId!.Value, l.PurchaseInvoiceId, l.PurchaseInvoice!.InvoiceNo,
                l.PurchaseInvoice.SupplierId, Supplier = l.PurchaseInvoice.Supplier!.Name,
            })
            .ToListAsync(ct);
        return batches.Select(b =>
            {
                // When several purchase lines point at the same batch, FirstOrDefault keeps
                // whichever comes first, with no ordering applied; a batch with no purchase line
                // gets null supplier and invoice fields.
                var src = sources.FirstOrDefault(s => s.BatchId == b.Id);
                // Falls back to the product's current cost when the batch has no receipt cost; for
                // example, receipt cost 0, product cost 2.50 and 40 on hand give a stock value of
                // 100.00.
                var cost = b.CostPriceAtReceipt > 0 ? b.CostPriceAtReceipt : b.ProductCost;
                // Days left is the expiry date minus today and is negative for expired batches; a
                // batch that expired three days ago gives -3.
                return new ExpiryBatchDto(b.Id, b.ProductId, b.ProductName, b.BatchNo, b.ExpiryDate,
                    b.QuantityOnHandBaseUnit, b.BaseUnit, cost, Math.Round(cost * b.QuantityOnHandBaseUnit, 2),
                    (b.ExpiryDate!.Value.Date - today).Days, src?.SupplierId, src?.Supplier,
                    src?.PurchaseInvoiceId, src?.InvoiceNo, b.RackLocation);
            })
            .OrderBy(b => b.ExpiryDate).ThenBy(b => b.ProductName)
            .ToList();
    }

    /// <summary>
    /// What to buy for a warehouse: the stock that <paramref name="coverDays"/> days of the
    /// average sales of the last <paramref name="salesDays"/> days need, less what is on hand.
    /// </summary>
    public async Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(
        int warehouseId, int salesDays, int coverDays, bool onlyNeeded = true, CancellationToken ct = default)
    {
        // A salesDays value below 1 is raised to 1, so the average never divides by zero; the
        // sales window starts that many days before today.
        var days = Math.Max(1, salesDays);
        var since = DateTime.Today.AddDays(-days);
        // Only active, non-service products are candidates; the base and purchase units are loaded
        // for the unit abbreviation and the conversion rate.
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.BaseUnit).Include(p => p.PurchaseUnit)
            .Where(p => p.IsActive && !p.IsService)
            .ToListAsync(ct);
        // On-hand stock is the sum of all ledger changes in the warehouse for each product; a
        // product with no entries defaults to zero below.
        var stock = await _db.StockLedgerEntries.AsNoTracking()
            .Where(s => s.WarehouseId == warehouseId)
            .GroupBy(s => s.ProductId)
            .Select(g => new { g.Key, Qty = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
        // Sales count only completed invoices of this warehouse dated on or after the window
        // start.
        var sold = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoice!.Status == SalesInvoiceStatus.Completed
                        && l.SalesInvoice.WarehouseId == warehouseId && l.SalesInvoice.InvoiceDate >= since)
            .GroupBy(l => l.ProductId)
            .Select(g => new { g.Key, Qty = g.Sum(x => x.Qty) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
        // Every purchase line is loaded and grouped in memory; the line with the highest id for
        // each product stands for the latest purchase and supplies the suggested supplier.
        var lastBuy = (await _db.PurchaseInvoiceLines.AsNoTracking()
                .Select(l => new { l.ProductId, l.Id, l.PurchaseInvoice!.SupplierId, Supplier = l.PurchaseInvoice.Supplier!.Name })
                .ToListAsync(ct))
            .GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.OrderByDescending(l => l.Id).First());
        // Open shortage-book requests that name a product are counted per product; they keep a
        // product on the list even when no shortage is computed.
        var requests = await _db.ShortageBookEntries.AsNoTracking()
            .Where(s => s.Status == ShortageStatus.Open && s.ProductId != null)
            .GroupBy(s => s.ProductId!.Value)
            .Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N, ct);

        var result = new List<ReorderSuggestionDto>();
        foreach (var p in products)
        {
            var onHand = stock.GetValueOrDefault(p.Id);
            var periodQty = sold.GetValueOrDefault(p.Id);
            var avg = periodQty / days;
            // Worked example: 60 sold over 30 days gives avg 2; with coverDays 14 the need is 28,
            // and 10 on hand leaves a shortage of 18, which rounds up to 18 base units; a
            // purchase-unit rate of 10 then gives Ceiling(1.8) = 2 purchase units.
            var shortage = Math.Max(0m, avg * coverDays - onHand);
            var asked = requests.GetValueOrDefault(p.Id);
            // With onlyNeeded, a product is skipped only when it has neither a shortage nor an
            // open request; without it, every candidate is returned.
            if (onlyNeeded && shortage <= 0 && asked == 0) continue;
            var baseQty = Math.Ceiling(shortage);
            // The rate converts one purchase unit to base units; buy stays null for a product that
            // was never purchased, which leaves the supplier fields null.
            var rate = PharmacyRules.Rate(p.PurchaseUnit, p);
            lastBuy.TryGetValue(p.Id, out var buy);
            result.Add(new ReorderSuggestionDto(p.Id, p.Name, p.Manufacturer, buy?.SupplierId, buy?.Supplier,
                onHand, periodQty, Math.Round(avg, 3), 0m, shortage, baseQty,
                p.PurchaseUnitId, p.PurchaseUnit?.Abbreviation, rate, Math.Ceiling(baseQty / rate),
                p.CostPrice * rate, asked));
        }
        // The largest shortages come first, and ties are ordered by name.
        return result.OrderByDescending(r => r.Shortage).ThenBy(r => r.ProductName).ToList();
    }

    /// <summary>A dispensing label for each drug line of a sale.</summary>
    public async Task<IReadOnlyList<DrugLabelDto>> GetLabelsAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        // Loads the invoice with its customer and each line's product, unit and batch; a missing
        // invoice throws rather than returning an empty list.
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Lines).ThenInclude(l => l.Unit)
            .Include(i => i.Lines).ThenInclude(l => l.ProductBatch)
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");
        var detail = await _db.PharmacySaleDetails.AsNoTracking()
            .FirstOrDefaultAsync(d => d.SalesInvoiceId == salesInvoiceId, ct);
        // Prescription dosages are read only when the sale's pharmacy detail links a prescription;
        // otherwise the list is empty and every label falls back to the product's default dosage.
        var rxDosage = detail?.PrescriptionId is { } rxId
            ? await _db.PrescriptionLines.AsNoTracking().Where(l => l.PrescriptionId == rxId)
                .Select(l => new { l.ProductId, l.Dosage }).ToListAsync(ct)
            : [];
        var shop = await _settings.GetValueAsync("General.BusinessName", ct) ?? "";
        var phone = await _settings.GetValueAsync("General.BusinessPhone", ct) ?? "";
        // The patient name comes from the pharmacy detail, then the name printed on the bill, then
        // the customer record, and is otherwise empty.
        var patient = detail?.PatientName ?? inv.CustomerNameOnBill ?? inv.Customer?.Name ?? "";
        // Service items, lines without a product and lines with zero or negative quantity get no
        // label.
        return inv.Lines.Where(l => l.Product != null && !l.Product.IsService && l.Qty > 0)
            .Select(l => new DrugLabelDto(shop, phone, patient, l.Product!.Name, l.Product.Strength,
                rxDosage.FirstOrDefault(r => r.ProductId == l.ProductId)?.Dosage ?? l.Product.DefaultDosage ?? "",
                l.Product.CounsellingNotes, l.Qty, l.Unit?.Abbreviation ?? "",
                l.ProductBatch?.BatchNo, l.ProductBatch?.ExpiryDate, inv.InvoiceDate, inv.InvoiceNo,
                detail?.DoctorName, null))
            .ToList();
    }

    /// <summary>Trimmed text cut to <paramref name="max"/> characters; null when blank.</summary>
    private static string? Nz(string? text, int max)
    {
        // For example, "  Paracetamol " with max 5 gives "Parac"; null, empty or whitespace-only
        // text gives null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        return t.Length > max ? t[..max] : t;
    }

    /// <summary>
    /// One unit of a drug with its sale price: the unit's fixed price when one is set, else the
    /// sales-unit price scaled by the unit's size; the MRP is scaled the same way.
    /// </summary>
    private static PharmacyUnitOptionDto PricedUnitOption(Product p, Unit u, decimal rate, decimal salesRate, ProductUnitPrice? fixedPrice)
    {
        // perBase converts one sales unit to one base unit, and a non-positive salesRate falls
        // back to 1; a sale price of 12.00 per strip of 10 (salesRate 10) prices a tablet (rate 1)
        // at 1.20 and a box of 100 at 120.00.
        var perBase = salesRate > 0 ? 1m / salesRate : 1m;
        // A fixed unit price replaces the computed price, but the MRP is still scaled from the
        // product's MRP; the boolean tells callers that a fixed price was used, and the MRP is
        // null when the product has none.
        return new PharmacyUnitOptionDto(u.Id, u.Abbreviation, rate,
            fixedPrice?.SalePrice ?? Math.Round(p.SalePrice * perBase * rate, 2), fixedPrice != null,
            p.MaxRetailPrice is { } mrp ? Math.Round(mrp * perBase * rate, 2) : null);
    }
}
