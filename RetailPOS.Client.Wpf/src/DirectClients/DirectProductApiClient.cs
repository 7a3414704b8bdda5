/*
 * Implements IProductApiClient over an IProductService in the same process, forwarding lookups,
 * updates and deletes unchanged. Search and batch lookups copy their results into Lists. Creation
 * is the one call that adds data, supplying the acting user from UserSessionService.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectProductApiClient : IProductApiClient
{
    private readonly IProductService _service;
    private readonly UserSessionService _session;

    public DirectProductApiClient(IProductService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    /// <summary>
    /// maxResults follows the cancellation token in both signatures and is forwarded in that order.
    /// Leaving it null passes null to the service.
    /// </summary>
    public async Task<List<ProductListItemDto>> SearchAsync(string? search, int? categoryId, int? brandId, CancellationToken ct = default, int? maxResults = null)
        => (await _service.SearchAsync(search, categoryId, brandId, ct, maxResults)).ToList();

    public Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default) => _service.GetByIdAsync(id, ct);
    public Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default) => _service.GetByBarcodeAsync(barcode, ct);
    /// <summary>
    /// When the session has no UserId, 1 is passed as the creating user; otherwise the session's id
    /// is used. For example, UserId 4 creates the product as user 4.
    /// </summary>
    public Task<int> CreateAsync(UpsertProductDto dto, CancellationToken ct = default) => _service.CreateAsync(dto, _session.UserId ?? 1, ct);
    public Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default) => _service.UpdateAsync(id, dto, ct);
    public Task DeleteAsync(int id, CancellationToken ct = default) => _service.DeleteAsync(id, ct);
    public async Task<List<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default) => (await _service.GetAvailableBatchesAsync(productId, ct)).ToList();
}
