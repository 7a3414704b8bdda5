using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process adapter over the stock transfer service; stock on hand comes from the stock service.
/// </summary>
public class DirectStockTransferApiClient : IStockTransferApiClient
{
    private readonly IStockTransferService _service;
    private readonly IStockService _stock;

    public DirectStockTransferApiClient(IStockTransferService service, IStockService stock)
    {
        _service = service;
        _stock = stock;
    }

    public async Task<List<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default)
        => (await _service.GetWarehousesAsync(ct)).ToList();

    public Task<StockTransferResultDto> CreateAsync(CreateStockTransferDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public async Task<List<StockTransferListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, ct)).ToList();

    public Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default)
        => _stock.GetCurrentStockAsync(productId, warehouseId, ct);

    public Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default)
        => _stock.GetBatchStockAsync(productBatchId, ct);
}
