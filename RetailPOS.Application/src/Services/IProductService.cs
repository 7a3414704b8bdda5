/*
 * Declares product search, lookup, create/update/delete and batch-availability operations.
 * SearchPageAsync is a default method built on SearchAsync that filters and pages the results in
 * memory.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IProductService
{
    Task<IReadOnlyList<ProductListItemDto>> SearchAsync(
        string? searchText, int? categoryId, int? brandId, CancellationToken ct = default, int? maxResults = null);

    /// <summary>Filters the search results by activity and returns one page of them.</summary>
    public async Task<ProductPageDto> SearchPageAsync(
        string? searchText, int? categoryId, bool activeOnly, int page, int pageSize,
        int? brandId = null, CancellationToken ct = default)
    {
        // SearchAsync is called without maxResults, so every match is loaded, then the active
        // filter is applied, and the count comes from the filtered list. For example, page 3 with
        // size 20 skips 40 items. A page of 0 or below is treated as page 1.
        var items = (await SearchAsync(searchText, categoryId, brandId, ct))
            .Where(x => !activeOnly || x.IsActive).ToList();
        return new ProductPageDto(
            items.Skip(Math.Max(0, page - 1) * pageSize).Take(pageSize).ToList(),
            items.Count);
    }

    Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);

    Task<IReadOnlyList<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default);
}
