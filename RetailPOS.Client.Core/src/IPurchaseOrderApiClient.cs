/*
 * Creates, reads, lists and cancels purchase orders.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPurchaseOrderApiClient
{
    Task<PurchaseOrderResultDto> CreateAsync(CreatePurchaseOrderDto dto, CancellationToken ct = default);
    Task<PurchaseOrderResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    Task<List<PurchaseOrderListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    /// <summary>
    /// Lists only the open orders for the given supplier id.
    /// </summary>
    Task<List<PurchaseOrderListItemDto>> GetOpenOrdersForSupplierAsync(int supplierId, CancellationToken ct = default);
    Task CancelAsync(int id, CancellationToken ct = default);
}
