using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.Services;

/// <summary>
/// Stock ledger: current stock is derived from the movements recorded here.
/// </summary>
public interface IStockService
{
    /// <summary>
    /// Records an inventory movement. Must be invoked inside an active EF Core transaction.
    /// </summary>
    Task RecordMovementAsync(
        int productId,
        int? productBatchId,
        int warehouseId,
        decimal quantityInTransactionUnit,
        int transactionUnitId,
        decimal unitCostAtTransaction,
        StockReferenceType referenceType,
        int referenceId,
        DateTime transactionDate,
        CancellationToken ct = default);

    /// <summary>
    /// Current stock in the product's base unit, derived from its recorded movements.
    /// </summary>
    Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default);

    /// <summary>
    /// Current stock of one batch, regardless of warehouse.
    /// </summary>
    Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default);

    /// <summary>
    /// Tuples of (product id, current stock, reorder level); a null warehouseId covers all
    /// warehouses.
    /// </summary>
    Task<IReadOnlyList<(int ProductId, decimal CurrentStock, decimal ReorderLevel)>> GetLowStockProductsAsync(
        int? warehouseId = null, CancellationToken ct = default);

    /// <summary>
    /// Multiplier from unitId to the product's base unit; for example, a 12-piece box to a piece
    /// base unit gives 12.
    /// </summary>
    Task<decimal> GetUnitConversionRateAsync(int unitId, int productBaseUnitId, CancellationToken ct = default);

    /// <summary>
    /// Multiplier from unitId to this product's base unit, taking the product's own pack levels
    /// before the unit's general rate.
    /// </summary>
    Task<decimal> GetProductUnitRateAsync(int productId, int unitId, CancellationToken ct = default);

    /// <summary>
    /// Call this before recording an incoming movement, so the average is worked out from the stock
    /// held before the receipt.
    /// </summary>
    Task UpdateWeightedAverageCostAsync(
        int productId,
        int warehouseId,
        decimal incomingQtyInTransactionUnit,
        int transactionUnitId,
        decimal costPerTransactionUnit,
        CancellationToken ct = default);
}
