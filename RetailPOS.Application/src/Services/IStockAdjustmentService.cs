/*
 * Contract for recording stock adjustments, listing recent ones and issuing the next adjustment
 * number.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IStockAdjustmentService
{
    Task<StockAdjustmentResultDto> CreateAsync(CreateStockAdjustmentDto dto, CancellationToken ct = default);

    Task<IReadOnlyList<StockAdjustmentListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);

    Task<string> GenerateNextAdjustmentNoAsync(CancellationToken ct = default);
}
