/*
 * Implements IStockService with members that each throw NotImplementedException when called, so no
 * stock movement, stock level, unit rate or cost is read or written here; the signatures fix the
 * arguments that callers pass to any stock service.
 */
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

/// <summary>Placeholder only.</summary>
public class NotImplementedStockService : IStockService
{
    /// <summary>
    /// A movement is described in a transaction unit, by a quantity and the unit's id, together
    /// with the unit cost at that moment and a reference type and id that link the movement to what
    /// caused it.
    /// </summary>
    public Task RecordMovementAsync(
        int productId, int? productBatchId, int warehouseId,
        decimal quantityInTransactionUnit, int transactionUnitId,
        decimal unitCostAtTransaction,
        StockReferenceType referenceType, int referenceId,
        DateTime transactionDate, CancellationToken ct = default)
        => throw new NotImplementedException("Implement in RetailPOS.Infrastructure.Services.StockService — see TODO in Phase 1 module checklist.");

    public Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default)
        => throw new NotImplementedException();

    /// <summary>
    /// warehouseId defaults to null; each returned tuple pairs a product id with its current stock
    /// and its reorder level.
    /// </summary>
    public Task<IReadOnlyList<(int ProductId, decimal CurrentStock, decimal ReorderLevel)>> GetLowStockProductsAsync(int? warehouseId = null, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task<decimal> GetUnitConversionRateAsync(int unitId, int productBaseUnitId, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task<decimal> GetProductUnitRateAsync(int productId, int unitId, CancellationToken ct = default)
        => throw new NotImplementedException();

    public Task UpdateWeightedAverageCostAsync(
        int productId,
        int warehouseId,
        decimal incomingQtyInTransactionUnit,
        int transactionUnitId,
        decimal costPerTransactionUnit,
        CancellationToken ct = default)
        => throw new NotImplementedException();
}
