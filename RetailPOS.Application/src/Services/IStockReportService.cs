/*
 * Contract for stock reporting queries, filtered by warehouse, product, date range or batch expiry
 * window.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IStockReportService
{
    /// <summary>
    /// Omitting warehouseId leaves it null.
    /// </summary>
    Task<IReadOnlyList<LowStockItemDto>> GetLowStockAsync(int? warehouseId = null, CancellationToken ct = default);

    /// <summary>
    /// Both filters are optional and default to null when left out.
    /// </summary>
    Task<StockValuationDto> GetStockValuationAsync(int? warehouseId = null, DateTime? asOfDate = null, CancellationToken ct = default);

    /// <summary>
    /// Unlike the other filters, productId has no default, so callers must pass it explicitly, even
    /// as null.
    /// </summary>
    Task<IReadOnlyList<StockMovementLineDto>> GetStockMovementAsync(int? productId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    Task<IReadOnlyList<BatchStockLineDto>> GetBatchStockReportAsync(CancellationToken ct = default);

    Task<IReadOnlyList<BatchStockLineDto>> GetExpiryReportAsync(int daysAhead, CancellationToken ct = default);
}
