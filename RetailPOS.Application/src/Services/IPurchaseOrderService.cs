using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase order create, read, list, cancel and numbering. Orders later feed bill conversion
/// through GetOpenOrdersForSupplierAsync.
/// </summary>
public interface IPurchaseOrderService
{
    /// <summary>
    /// Create and GetByIdAsync return the same result DTO, so a just-saved order and a reloaded one
    /// render the same way.
    /// </summary>
    Task<PurchaseOrderResultDto> CreateAsync(CreatePurchaseOrderDto dto, CancellationToken ct = default);
    Task<PurchaseOrderResultDto> GetByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// The most recent purchase orders, in the same list shape as the sales POS's
    /// OrderListAsync — backs the draggable Hold / Bills drawer.
    /// </summary>
    Task<IReadOnlyList<PurchaseOrderListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);

    /// <summary>
    /// Open (held/ordered) orders for one supplier, for the Converted to Bill button's
    /// unbilled-PO source-binding picker.
    /// </summary>
    Task<IReadOnlyList<PurchaseOrderListItemDto>> GetOpenOrdersForSupplierAsync(int supplierId, CancellationToken ct = default);

    /// <summary>
    /// Cancels a held/ordered purchase order — the cancellation path. Unlike
    /// QuotationService.CancelAsync, this actively cleans up Single From PO's
    /// prefilled table rows.
    /// </summary>
    Task CancelAsync(int id, CancellationToken ct = default);

    /// <summary>Next PO-{yy}-{nnnn} in the configured prefix format, per the year of
    /// the order date (default: today). Same strategy as InvoiceNumberingService.</summary>
    Task<string> GenerateNextPoNoAsync(CancellationToken ct = default);
}
