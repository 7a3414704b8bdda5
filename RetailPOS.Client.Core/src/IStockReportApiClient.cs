/*
 * Stock report queries: low stock and stock valuation, each with an optional warehouse, product
 * movement over a date range, and batch stock.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IStockReportApiClient
{
    Task<List<LowStockItemDto>> GetLowStockAsync(int? warehouseId = null, CancellationToken ct = default);
    Task<StockValuationDto> GetStockValuationAsync(int? warehouseId = null, DateTime? asOfDate = null, CancellationToken ct = default);
    Task<List<StockMovementLineDto>> GetStockMovementAsync(int? productId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<List<BatchStockLineDto>> GetBatchStockReportAsync(CancellationToken ct = default);
    /// <summary>
    /// daysAhead sets the window for expiring batches, and the result uses BatchStockLineDto, the
    /// same row type as the batch stock report.
    /// </summary>
    Task<List<BatchStockLineDto>> GetExpiryReportAsync(int daysAhead, CancellationToken ct = default);
}
