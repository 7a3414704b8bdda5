/*
 * Gives in-process access to purchase orders by forwarding create, single lookup, recent list,
 * open orders per supplier and cancellation to the injected order service. It holds no session, so
 * nothing is stamped and DTOs reach the service exactly as the caller built them.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>In-process Purchase Order client for thin-client mode (mirrors DirectPurchaseInvoiceApiClient).</summary>
public class DirectPurchaseOrderApiClient : IPurchaseOrderApiClient
{
    private readonly IPurchaseOrderService _service;

    public DirectPurchaseOrderApiClient(IPurchaseOrderService service) => _service = service;

    public Task<PurchaseOrderResultDto> CreateAsync(CreatePurchaseOrderDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task<PurchaseOrderResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    /// <summary>
    /// The count is forwarded unchecked, and the service's sequence is copied into a new List.
    /// </summary>
    public async Task<List<PurchaseOrderListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, ct)).ToList();

    public async Task<List<PurchaseOrderListItemDto>> GetOpenOrdersForSupplierAsync(int supplierId, CancellationToken ct = default)
        => (await _service.GetOpenOrdersForSupplierAsync(supplierId, ct)).ToList();

    public Task CancelAsync(int id, CancellationToken ct = default)
        => _service.CancelAsync(id, ct);
}
