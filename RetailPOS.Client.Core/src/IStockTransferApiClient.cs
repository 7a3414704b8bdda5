/*
 * Stock transfer calls: list warehouses, create a transfer, list recent transfers, and read
 * current stock either by product and warehouse or by a single product batch id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IStockTransferApiClient
{
    Task<List<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default);
    Task<StockTransferResultDto> CreateAsync(CreateStockTransferDto dto, CancellationToken ct = default);
    Task<List<StockTransferListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    Task<decimal> GetCurrentStockAsync(int productId, int warehouseId, CancellationToken ct = default);
    Task<decimal> GetBatchStockAsync(int productBatchId, CancellationToken ct = default);
}
