using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Stock counts that compare counted quantity against system quantity and post the difference.
/// </summary>
public interface IStockCountService
{
    /// <summary>
    /// Current system stock for a product at a warehouse, already passed through the
    /// shared StockService.GetCurrentStockAsync() derivation path.
    /// </summary>
    Task<decimal> GetSystemQtyAsync(int productId, int warehouseId, CancellationToken ct = default);

    /// <summary>
    /// Saves a stock count and any resulting corrective adjustments atomically.
    /// Handles its own transaction and SERIALIZABLE concurrency, mirroring
    /// StockAdjustmentService.
    /// </summary>
    Task<StockCountResultDto> CreateAsync(CreateStockCountDto dto, int processedByUserId, CancellationToken ct = default);

    /// <summary>
    /// The latest counts, capped at count rows.
    /// </summary>
    Task<IReadOnlyList<StockCountListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
}
