/*
 * Builds two report datasets: stock ledger movements inside the context's date range, and product
 * batches whose on-hand quantity is not zero. Each method first loads the shared product lookup,
 * then reads projected rows from the database without change tracking. It enriches those rows in
 * memory with product code and name, using "?" when a product is absent. Movements come back in
 * date order, and batches in expiry order.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    // ---------- UNIFIED STOCK MOVEMENTS ----------
    internal static async Task<List<MoveRow>> MovementsAsync(StudioLoadContext ctx)
    {
        var products = await ProductsAsync(ctx);
        // The range is half-open, so From is included and To is excluded. Sorting happens in
        // memory after the list is loaded.
        var raw = await ctx.Db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.TransactionDate >= ctx.From && e.TransactionDate < ctx.To)
            .Select(e => new
            {
                e.TransactionDate, e.ProductId, Warehouse = e.Warehouse.Name,
                e.ReferenceType, e.ReferenceId, e.QuantityChangeBaseUnit, e.UnitCostAtTransaction
            })
            .ToListAsync(ctx.Ct);

        // UnitCost is the product's current cost, while UnitCostAtTx keeps the cost stored on the
        // ledger entry. ResolveDoc turns the reference into a document number using the context's
        // number maps.
        return raw.OrderBy(e => e.TransactionDate).Select(e => new MoveRow
        {
            Date = e.TransactionDate, ProductId = e.ProductId,
            Code = products.GetValueOrDefault(e.ProductId)?.Code ?? "?",
            Product = products.GetValueOrDefault(e.ProductId)?.Name ?? "?",
            UnitCost = products.GetValueOrDefault(e.ProductId)?.Cost ?? 0,
            Warehouse = e.Warehouse, Type = e.ReferenceType.ToString(),
            Document = ResolveDoc(e.ReferenceType, e.ReferenceId, ctx.Invoices, ctx.PurchaseNo, ctx.TransferNo, ctx.AdjustmentNo, ctx.OpeningNo),
            Quantity = e.QuantityChangeBaseUnit, UnitCostAtTx = e.UnitCostAtTransaction
        }).ToList();
    }

    // ---------- BATCHES (expiring, valued from the on-hand snapshot) ----------
    internal static async Task<List<BatchRow>> BatchesAsync(StudioLoadContext ctx)
    {
        var products = await ProductsAsync(ctx);
        var raw = await ctx.Db.ProductBatches.AsNoTracking()
            .Where(b => b.QuantityOnHandBaseUnit != 0)
            .Select(b => new { b.ProductId, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.CostPriceAtReceipt })
            .ToListAsync(ctx.Ct);

        // Value is quantity times receipt cost, so 12 × 2.50 gives 30. Batches with no expiry sort
        // as DateTime.MaxValue, which places them last.
        return raw.Select(b =>
        {
            // When the product is missing, p stays null, and the "?" fallbacks below apply.
            products.TryGetValue(b.ProductId, out var p);
            return new BatchRow
            {
                ProductId = b.ProductId, Code = p?.Code ?? "?", Product = p?.Name ?? "?",
                BatchNo = b.BatchNo ?? "", Expiry = b.ExpiryDate,
                Quantity = b.QuantityOnHandBaseUnit, Value = b.QuantityOnHandBaseUnit * b.CostPriceAtReceipt
            };
        }).OrderBy(b => b.Expiry ?? DateTime.MaxValue).ToList();
    }
}
