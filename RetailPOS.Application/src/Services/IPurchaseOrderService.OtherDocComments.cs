using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase order.
/// </summary>
public interface IPurchaseOrderService
{
    /// <summary>Creates a purchase order.</summary>
    Task<PurchaseOrderResultDto> CreateAsync(CreatePurchaseOrderDto dto, CancellationToken ct = default);

    /// <summary>
    /// Loads one purchase order by id.
    /// </summary>
    Task<PurchaseOrderResultDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// count sets how many of the most recent orders come back.
    /// </summary>
    Task<IReadOnlyList<PurchaseOrderListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);

    /// <summary>Open POs for one supplier.</summary>
    Task<IReadOnlyList<PurchaseOrderListItemDto>> GetOpenOrdersForSupplierAsync(int supplierId, CancellationToken ct = default);

    /// <summary>Cancels an order.</summary>
    Task CancelAsync(int id, CancellationToken ct = default);

    /// <summary>Next PO number.</summary>
    Task<string> GenerateNextPoNoAsync(CancellationToken ct = default);
}
