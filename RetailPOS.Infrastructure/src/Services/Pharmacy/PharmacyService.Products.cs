/*
 * Builds pharmacy reports on expiring medicine batches and looks up drug generic reference data
 * through the shared `_db` context. The expiry report first loads the batches that are in stock,
 * have an expiry date and fall within the window. A second query loads the purchase invoice lines
 * for those batch ids. The two results are then joined in memory. The generics lookup loads rows
 * ordered by name and applies the search text in memory.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Common;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Repositories;
using RetailPOS.Domain.Validation;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService
{
    // ---------- medicines ----------

    public async Task<IReadOnlyList<ExpiryBatchDto>> GetExpiringBatchesAsync(
    int daysAhead, bool includeExpired, CancellationToken ct = default)
    {
        // `daysAhead` is clamped at zero, so a negative value such as -5 makes `until` equal
        // today. With `includeExpired` true, batches dated before today are also kept.
        var today = DateTime.Today;
        var until = today.AddDays(Math.Max(0, daysAhead));

        // Filter on date and on-hand balance at the database (ProductBatch carries
        // its own balance); the second query only surfaces supplier and invoice detail.
        var slim = await _db.ProductBatches.AsNoTracking()
            .Where(b => b.QuantityOnHandBaseUnit > 0
                     && b.ExpiryDate != null
                     && b.ExpiryDate <= until)
            .Where(b => includeExpired || b.ExpiryDate >= today)
            .Select(b => new
            {
                b.Id, b.ProductId,
                ProductName = b.Product.Name,
                b.BatchNo, b.ExpiryDate,
                b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt,
                BaseUnit = b.Product.BaseUnit.Abbreviation,
                ProductCost = b.Product.CostPrice,
                b.Product.RackLocation,
            })
            .ToListAsync(ct);

        // The id list feeds `Contains` in the next query. With no matching batches it is empty, so
        // no invoice lines come back.
        var ids = slim.Select(b => b.Id).ToList();
        var sources = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.ProductBatchId != null && ids.Contains(l.ProductBatchId!.Value))
            .Select(l => new
            {
                BatchId = l.ProductBatchId!.Value,
                l.PurchaseInvoiceId,
                InvoiceNo = l.PurchaseInvoice.InvoiceNo,
                SupplierId = l.PurchaseInvoice.SupplierId,
                Supplier = l.PurchaseInvoice.Supplier.Name,
                InvoiceDate = l.PurchaseInvoice.InvoiceDate,
            })
            .ToListAsync(ct);
        // Invoice lines are matched to each batch by scanning `sources`. A batch with no invoice
        // line gets null invoice and supplier fields. With several lines, the first in the
        // unordered query result wins. `UnitCost` falls back to the product cost when the receipt
        // cost is zero or below.
        return slim.Select(b => new
        {
            b,
            sources = sources.Where(s => s.BatchId == b.Id).ToList(),
        })
        .Select(p => new ExpiryBatchDto
        {
            BatchId = p.b.Id,
            ProductId = p.b.ProductId,
            ProductName = p.b.ProductName,
            BatchNo = p.b.BatchNo,
            ExpiryDate = p.b.ExpiryDate,
            Quantity = p.b.QuantityOnHandBaseUnit,
            UnitCost = p.b.CostPriceAtReceipt > 0 ? p.b.CostPriceAtReceipt : p.b.ProductCost,
            BaseUnit = p.b.BaseUnit,
            PurchaseInvoiceId = p.sources.FirstOrDefault()?.PurchaseInvoiceId,
            InvoiceNo = p.sources.FirstOrDefault()?.InvoiceNo,
            SupplierId = p.sources.FirstOrDefault()?.SupplierId,
            Supplier = p.sources.FirstOrDefault()?.Supplier,
            InvoiceDate = p.sources.FirstOrDefault()?.InvoiceDate,
            RackLocation = p.b.RackLocation,
        })
        .OrderBy(b => b.ExpiryDate).ThenBy(b => b.ProductName)
        .ToList();
    }

    // ---------- drug generics (Pharmacy reference data) ----------

    public async Task<IReadOnlyList<DrugGenericDto>> GetDrugGenericsAsync(
        string? search, bool includeInactive, CancellationToken ct = default)
    {
        // Only the active filter runs in the database.
        var query = _db.DrugGenerics.AsNoTracking();
        if (!includeInactive)
            query = query.Where(g => g.IsActive);
        // Every remaining generic is loaded before searching. `Matches` is then tried on name,
        // therapeutic class, form and strength, and a row is kept if any one of them matches.
        var list = await query.OrderBy(g => g.Name).ToListAsync(ct);
        return list
            .Where(g => Matches(g.Name, search)
                     || Matches(g.TherapeuticClass, search)
                     || Matches(g.Form, search)
                     || Matches(g.Strength, search))
            .Select(ToDrugGenericDto)
            .ToList();
    }
}
