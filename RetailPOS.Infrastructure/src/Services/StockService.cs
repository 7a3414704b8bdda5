using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// EF Core implementation of <see cref="IStockService"/>.
/// Uses <see cref="RetailPosDbContext"/> for all reads. <see cref="RecordMovementAsync"/> adds a
/// <see cref="StockLedgerEntry"/> row, updates the on-hand quantity of the affected
/// <see cref="ProductBatch"/> and commits both with one <c>SaveChangesAsync</c> call.
///
/// <para>Product stock returned from <see cref="GetCurrentStockAsync"/> and
/// <see cref="GetLowStockProductsAsync"/> is derived by summing the ledger — it is never read
/// from a mutable column on <see cref="Product"/>. Batch stock is read from the running
/// balance on <see cref="ProductBatch"/>, which <see cref="RecordMovementAsync"/> maintains.</para>
///
/// <para><b>All quantities in and out of this service are in <i>base units</i> unless
/// the method signature says otherwise.</b> Callers that operate in alternate units
/// (Shelf, Retail, Case, Kg, Litre, …) handle scaling at their own boundary using
/// <see cref="Unit.ConversionRate"/> before calling this service.</para>
/// </summary>
public class StockService : IStockService
{
    private readonly RetailPosDbContext _db;
    public StockService(RetailPosDbContext db) => _db = db;

    /// <summary>
    /// Converts the quantity to base units and keeps its sign, so the ledger sum gives stock. A
    /// missing product or batch throws before anything is saved.
    /// </summary>
    public async Task RecordMovementAsync(
        int productId, int? productBatchId, int warehouseId,
        decimal quantityInTransactionUnit, int transactionUnitId,
        decimal unitCostAtTransaction, StockReferenceType referenceType,
        int referenceId, DateTime transactionDate,
        CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException($"Product {productId} not found.");

        var quantityInBaseUnit = quantityInTransactionUnit * await GetProductUnitRateAsync(product, transactionUnitId, ct);

        _db.StockLedgerEntries.Add(new StockLedgerEntry
        {
            ProductId        = productId,
            ProductBatchId   = productBatchId,
            WarehouseId      = warehouseId,
            QuantityChangeBaseUnit = quantityInBaseUnit,
            UnitCostAtTransaction  = unitCostAtTransaction,
            ReferenceType    = referenceType,
            ReferenceId      = referenceId,
            TransactionDate  = transactionDate
        });

        // Movements with no batch change only the ledger. No batch balance is touched.
        if (productBatchId.HasValue)
        {
            // Maintain the per-batch running balance alongside the ledger. This is the only
            // place it should ever be updated, eliminating the class of bug where two callers
            // diverge on what "current" stock was for a given batch.
            var batch = await _db.ProductBatches.FirstOrDefaultAsync(b => b.Id == productBatchId.Value, ct)
                ?? throw new KeyNotFoundException($"ProductBatch {productBatchId} not found.");
            batch.QuantityOnHandBaseUnit += quantityInBaseUnit;
        }

        // The ledger row and the batch balance are committed together in one save.
        await _db.SaveChangesAsync(ct);
    }

    public async Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default)
    {
        var query = _db.StockLedgerEntries.Where(s => s.ProductId == productId);
        if (warehouseId != 0) // 0 = sum across all warehouses
            query = query.Where(s => s.WarehouseId == warehouseId);

        // The nullable cast makes an empty set sum to null, which is returned as 0.
        return await query.SumAsync(s => (decimal?)s.QuantityChangeBaseUnit, ct) ?? 0m;
    }

    /// <summary>
    /// An unknown batch id returns 0 rather than throwing.
    /// </summary>
    public async Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default)
    {
        // Reads the cached running balance, which RecordMovementAsync keeps current.
        return (await _db.ProductBatches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == productBatchId, ct))?.QuantityOnHandBaseUnit ?? 0m;
    }

    public async Task<IReadOnlyList<(int ProductId, decimal CurrentStock, decimal ReorderLevel)>>
        GetLowStockProductsAsync(int? warehouseId = null, CancellationToken ct = default)
    {
        var ledger = _db.StockLedgerEntries.AsQueryable();
        // Here null means all warehouses, whereas GetCurrentStockAsync uses 0.
        if (warehouseId.HasValue)
            ledger = ledger.Where(s => s.WarehouseId == warehouseId.Value);

        // Build a per-product stock lookup map first — avoids N+1 queries from
        // calling GetCurrentStockAsync inside a loop over the product list.
        var stockByProduct = await ledger
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, CurrentStock = g.Sum(x => x.QuantityChangeBaseUnit) })
            .ToListAsync(ct);

        var products = await _db.Products
            .AsNoTracking()
            .Where(p => p.IsActive && !p.IsService)
            .Select(p => new { p.Id, p.ReorderLevel })
            .ToListAsync(ct);

        var result = new List<(int, decimal, decimal)>();
        foreach (var p in products)
        {
            // A product with no ledger rows counts as zero stock.
            var stock = stockByProduct.FirstOrDefault(x => x.ProductId == p.Id)?.CurrentStock ?? 0m;
            // Stock equal to the reorder level is reported as low.
            if (stock <= p.ReorderLevel)
                result.Add((p.Id, stock, p.ReorderLevel));
        }
        return result;
    }

    public async Task<decimal> GetUnitConversionRateAsync(int unitId, int productBaseUnitId, CancellationToken ct = default)
    {
        if (unitId == productBaseUnitId) return 1m;

        var unit = await _db.Units.AsNoTracking().FirstOrDefaultAsync(u => u.Id == unitId, ct)
            ?? throw new KeyNotFoundException($"Unit {unitId} not found.");
        // This is the unit's global rate and is not specific to any product.
        return unit.ConversionRate;
    }

    /// <summary>
    /// Blends the current cost price with an incoming receipt's cost, weighted by base-unit
    /// quantities. On-hand stock is read from the ledger at call time, so a receipt already
    /// recorded there is counted in both terms.
    /// </summary>
    public async Task UpdateWeightedAverageCostAsync(
        int productId,
        int warehouseId,
        decimal incomingQtyInTransactionUnit,
        int transactionUnitId,
        decimal costPerTransactionUnit,
        CancellationToken ct = default)
    {
        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct);
        // A missing product is a silent no-op here, unlike RecordMovementAsync, which throws.
        if (product == null) return;

        var rate = await GetProductUnitRateAsync(product, transactionUnitId, ct);

        // Convert everything into base unit for math
        var incomingQtyBaseUnit = incomingQtyInTransactionUnit * rate;
        // A zero rate leaves the cost as given instead of dividing by zero. Example: a case of 12
        // bought at 24.00 gives 2.00 per base unit.
        var costPerBaseUnit = rate != 0
            ? costPerTransactionUnit / rate
            : costPerTransactionUnit;

        // 1. Fetch current live stock from database (clamp negatives to zero)
        var currentStockRaw = await GetCurrentStockAsync(productId, warehouseId, ct);
        // Negative on-hand stock is clamped so an oversold balance does not pull the old cost into
        // the average with negative weight.
        var currentStock = Math.Max(0m, currentStockRaw);

        // 2. Calculate Weighted Average
        var totalQty = currentStock + incomingQtyBaseUnit;
        decimal newAvgCost;

        if (totalQty > 0)
        {
            // Example: 10 on hand at 3.00 plus 20 received at 6.00 gives (30 + 120) / 30 = 5.00.
            newAvgCost = ((currentStock * product.CostPrice) + (incomingQtyBaseUnit * costPerBaseUnit)) / totalQty;
        }
        else
        {
            // With nothing on hand and nothing positive incoming, the incoming cost per base unit
            // replaces the old cost.
            newAvgCost = costPerBaseUnit;
        }

        // 3. Apply weighted average to the cost price.
        product.CostPrice = newAvgCost;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<decimal> GetProductUnitRateAsync(int productId, int unitId, CancellationToken ct = default)
    {
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException($"Product {productId} not found.");
        return await GetProductUnitRateAsync(product, unitId, ct);
    }

    /// <summary>
    /// Resolution order is the base unit, then the owning product's active pack factor, then the
    /// unit's global rate.
    /// </summary>
    private async Task<decimal> GetProductUnitRateAsync(Product product, int unitId, CancellationToken ct)
    {
        if (unitId == product.BaseUnitId) return 1m;

        // Resolve to parent product ID if this is a variant
        var ownerId = product.VariantOfProductId ?? product.Id;

        // Active pack definitions per ProductId. FactorToBase <= 0 treated as missing.
        var packRate = await _db.ProductUnits.AsNoTracking()
                             .Where(u => u.ProductId == ownerId && u.UnitId == unitId && u.IsActive)
                             .Select(u => (decimal?)u.FactorToBase)
                             .FirstOrDefaultAsync(ct);

        if (packRate.HasValue && packRate.Value > 0) return packRate.Value;

        // Fallback to global class conversion (e.g. currently no packs defined, or variant sized unit not part of parent pack matrix)
        return await GetUnitConversionRateAsync(unitId, product.BaseUnitId, ct);
    }

    private async Task<decimal> ConvertToBaseUnitAsync(int fromUnitId, int productBaseUnitId, decimal quantity, CancellationToken ct)
    {
        if (fromUnitId == productBaseUnitId) return quantity;

        var fromUnit = await _db.Units.AsNoTracking().FirstOrDefaultAsync(u => u.Id == fromUnitId, ct)
            ?? throw new KeyNotFoundException($"Unit {fromUnitId} not found.");

        // Direct conversion from 'fromUnit' to 'baseUnitId'.
        // Assuming units within set belong to the same family and have conversion rates relative to their class base unit.
        return quantity * fromUnit.ConversionRate;
    }
}
