/*
 * Contract for moving stock between warehouses: lists the warehouses to pick from, records a
 * transfer and returns recent transfers.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IStockTransferService
{
    Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default);

    Task<StockTransferResultDto> CreateAsync(CreateStockTransferDto dto, CancellationToken ct = default);

    Task<IReadOnlyList<StockTransferListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
}
