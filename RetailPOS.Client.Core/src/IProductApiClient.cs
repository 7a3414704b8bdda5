/*
 * Looks up products by search text, id or barcode, and also creates, updates and deletes them,
 * reports batch availability and searches page by page.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IProductApiClient
{
    /// <summary>
    /// The cancellation token sits before maxResults, so a caller that sets maxResults must name
    /// the argument or also pass a token.
    /// </summary>
    Task<List<ProductListItemDto>> SearchAsync(string? search = null, int? categoryId = null, int? brandId = null, CancellationToken ct = default, int? maxResults = null);
    Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertProductDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<List<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default);
    /// <summary>
    /// Unlike SearchAsync, this takes an active-only flag and an explicit page number and page
    /// size, and returns one page object.
    /// </summary>
    Task<ProductPageDto> SearchPageAsync(string? search, int? categoryId, bool activeOnly, int page, int pageSize, int? brandId = null, CancellationToken ct = default);
}
