/*
 * Records stock movements as ledger rows in base units, derives stock levels by summing those
 * rows, and keeps a per-batch on-hand quantity and a product weighted-average cost.
 * RecordMovementAsync converts the transaction quantity with the unit's ConversionRate, adds a
 * ledger entry, adjusts the batch and saves once. Current and low-stock figures are sums of ledger
 * rows, while batch stock reads the stored batch column. UpdateWeightedAverageCostAsync uses
 * whatever ledger rows were saved before it is called as the existing quantity.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Core inventory service. All stock deductions and additions flow through this class
/// to guarantee unit conversion is always applied correctly.
/// Example: A sale of "2 Boxes" when Box=12 units deducts 24 base units from ledger.
/// </summary>
public class StockService : IStockService
{
    /// <summary>
    /// Every method uses this one context, so tracked entities and pending changes are shared
    /// across calls on the same instance.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public StockService(RetailPosDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The signed quantity decides the direction: positive adds stock and negative deducts it. For
    /// example, -2 in a unit with rate 12 is stored as -24.
    /// </summary>
    public async Task RecordMovementAsync(
        int productId,
        int? productBatchId,
        int warehouseId,
        decimal quantityInTransactionUnit,
        int transactionUnitId,
        decimal unitCostAtTransaction,
        StockReferenceType referenceType,
        int referenceId,
        DateTime transactionDate,
        CancellationToken ct = default)
    {
        // 1. Get the product's base unit
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException($"Product {productId} not found.");

        // 2. Convert transaction quantity to base unit
        decimal quantityInBaseUnit = await ConvertToBaseUnitAsync(
            transactionUnitId, product.BaseUnitId, quantityInTransactionUnit, ct);

        // 3. Write ledger entry (immutable history)
        _db.StockLedgerEntries.Add(new StockLedgerEntry
        {
            ProductId = productId,
            ProductBatchId = productBatchId,
            WarehouseId = warehouseId,
            QuantityChangeBaseUnit = quantityInBaseUnit, // Always in base unit
            UnitCostAtTransaction = unitCostAtTransaction,
            ReferenceType = referenceType,
            ReferenceId = referenceId,
            TransactionDate = transactionDate
        });

        // 4. Update batch quantity if batch is tracked
        if (productBatchId.HasValue)
        {
            // If this throws, the ledger entry added above is never saved, because
            // SaveChangesAsync is not reached.
            var batch = await _db.ProductBatches
                .FirstOrDefaultAsync(b => b.Id == productBatchId.Value, ct)
                ?? throw new KeyNotFoundException($"ProductBatch {productBatchId} not found.");

            // The signed quantity is added with no lower bound, so a deduction can take the batch
            // below zero.
            batch.QuantityOnHandBaseUnit += quantityInBaseUnit;
        }

        // A single save writes the ledger row and the batch change together.
        await _db.SaveChangesAsync(ct);
    }

    public async Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default)
    {
        var query = _db.StockLedgerEntries
            .Where(s => s.ProductId == productId);

        // A warehouseId of 0 means the sum covers every warehouse.
        if (warehouseId != 0)
            query = query.Where(s => s.WarehouseId == warehouseId);

        // The nullable cast makes an empty set sum to null, which becomes 0.
        return await query.SumAsync(s => (decimal?)s.QuantityChangeBaseUnit, ct) ?? 0;
    }

    public async Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default)
    {
        // Read from the QuantityOnHandBaseUnit cache
        var batch = await _db.ProductBatches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == productBatchId, ct);

        // An unknown batch gives 0 here, whereas RecordMovementAsync throws for one.
        return batch?.QuantityOnHandBaseUnit ?? 0;
    }

    public async Task<IReadOnlyList<(int ProductId, decimal CurrentStock, decimal ReorderLevel)>>
        GetLowStockProductsAsync(int? warehouseId = null, CancellationToken ct = default)
    {
        var ledgerQuery = _db.StockLedgerEntries.AsQueryable();
        if (warehouseId.HasValue)
            ledgerQuery = ledgerQuery.Where(s => s.WarehouseId == warehouseId.Value);

        // The database computes one net sum per product with ledger rows in scope.
        var stockByProduct = await ledgerQuery
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, CurrentStock = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToListAsync(ct);

        // Only active, non-service products are checked.
        var products = await _db.Products
            .AsNoTracking()
            .Where(p => p.IsActive && !p.IsService)
            .Select(p => new { p.Id, p.ReorderLevel })
            .ToListAsync(ct);

        var result = new List<(int ProductId, decimal CurrentStock, decimal ReorderLevel)>();
        foreach (var p in products)
        {
            // A product with no ledger rows in scope counts as 0 stock.
            var stock = stockByProduct.FirstOrDefault(x => x.ProductId == p.Id)?.CurrentStock ?? 0;
            // The comparison is inclusive: stock 5 with reorder level 5 is reported.
            if (stock <= p.ReorderLevel)
                result.Add((p.Id, stock, p.ReorderLevel));
        }
        return result;
    }

    public async Task<decimal> GetUnitConversionRateAsync(int unitId, int productBaseUnitId, CancellationToken ct = default)
    {
        // The rate comes only from the unit row and does not depend on the product.
        if (unitId == productBaseUnitId) return 1m;

        var unit = await _db.Units.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == unitId, ct)
            ?? throw new KeyNotFoundException($"Unit {unitId} not found.");

        return unit.ConversionRate;
    }

    public async Task UpdateWeightedAverageCostAsync(
        int productId, int warehouseId,
        decimal incomingQtyInTransactionUnit, int transactionUnitId,
        decimal costPerTransactionUnit, CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct);
        // An unknown product is ignored without error, unlike in RecordMovementAsync.
        if (product is null) return;

        decimal conversionRate = await GetUnitConversionRateAsync(transactionUnitId, product.BaseUnitId, ct);
        decimal incomingQtyBaseUnit = incomingQtyInTransactionUnit * conversionRate;
        // Example: 3 boxes at rate 12 costing 60 each gives 36 base units at 5 each.
        decimal costPerBaseUnit = conversionRate != 0 ? costPerTransactionUnit / conversionRate : costPerTransactionUnit;

        decimal currentStock = await GetCurrentStockAsync(productId, warehouseId, ct);
        // Negative stock is clamped to 0, so the old cost carries no weight.
        decimal currentQty = Math.Max(0, currentStock); // Avoid negative stock weighting
        // Example: 10 on hand at cost 4 plus 36 at 5 gives (40 + 180) / 46 ≈ 4.78. If the total is
        // 0, the incoming per-unit cost is used.
        decimal totalQty = currentQty + incomingQtyBaseUnit;

        // Weighted average cost calculation
        product.CostPrice = totalQty > 0
            ? ((currentQty * product.CostPrice) + (incomingQtyBaseUnit * costPerBaseUnit)) / totalQty
            : costPerBaseUnit;

        await _db.SaveChangesAsync(ct);
    }

    private async Task<decimal> ConvertToBaseUnitAsync(
        int fromUnitId, int productBaseUnitId, decimal quantity, CancellationToken ct)
    {
        // Multiplies by the same ConversionRate that GetUnitConversionRateAsync returns.
        if (fromUnitId == productBaseUnitId) return quantity;

        var fromUnit = await _db.Units.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == fromUnitId, ct)
            ?? throw new KeyNotFoundException($"Unit {fromUnitId} not found.");

        return quantity * fromUnit.ConversionRate;
    }
}
