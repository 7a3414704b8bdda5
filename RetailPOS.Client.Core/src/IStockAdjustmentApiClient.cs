/*
 * Creates a stock adjustment, and lists recent adjustments, with count setting how many to fetch.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IStockAdjustmentApiClient
{
    Task<StockAdjustmentResultDto> CreateAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default);
    Task<List<StockAdjustmentListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
}
