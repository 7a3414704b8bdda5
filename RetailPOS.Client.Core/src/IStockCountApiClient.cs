/*
 * Stock count calls: read the system quantity of a product in one warehouse, save a count, and
 * list recent counts, with count setting how many.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IStockCountApiClient
{
    Task<decimal> GetSystemQtyAsync(int productId, int warehouseId, CancellationToken ct = default);
    Task<StockCountResultDto> CreateAsync(CreateStockCountDto dto, CancellationToken ct = default);
    Task<List<StockCountListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
}
