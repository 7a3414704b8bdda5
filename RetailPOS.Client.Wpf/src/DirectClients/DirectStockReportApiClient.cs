using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the stock report service.
/// </summary>
public class DirectStockReportApiClient : IStockReportApiClient
{
    private readonly IStockReportService _service;

    public DirectStockReportApiClient(IStockReportService service) => _service = service;

    public async Task<List<LowStockItemDto>> GetLowStockAsync(int? warehouseId = null, CancellationToken ct = default)
        => (await _service.GetLowStockAsync(warehouseId, ct)).ToList();

    public Task<StockValuationDto> GetStockValuationAsync(int? warehouseId = null, DateTime? asOfDate = null, CancellationToken ct = default)
        => _service.GetStockValuationAsync(warehouseId, asOfDate, ct);

    public async Task<List<StockMovementLineDto>> GetStockMovementAsync(int? productId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => (await _service.GetStockMovementAsync(productId, fromDate, toDate, ct)).ToList();

    public async Task<List<BatchStockLineDto>> GetBatchStockReportAsync(CancellationToken ct = default)
        => (await _service.GetBatchStockReportAsync(ct)).ToList();

    public async Task<List<BatchStockLineDto>> GetExpiryReportAsync(int daysAhead, CancellationToken ct = default)
        => (await _service.GetExpiryReportAsync(daysAhead, ct)).ToList();
}
