using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Product catalogue service.
/// </summary>
public interface IProductService
{
    /// <summary>
    /// Category and brand filters are optional (null means no filter). maxResults is optional too,
    /// and follows ct in the signature, so pass it by name.
    /// </summary>
    Task<IReadOnlyList<ProductListItemDto>> SearchAsync(string searchText, int? categoryId, int? brandId, CancellationToken ct = default, int? maxResults = null);
    /// <summary>
    /// Loads a product's full detail by id.
    /// </summary>
    Task<ProductDetailDto> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>Barcode lookup.</summary>
    Task<ProductDetailDto> GetByBarcodeAsync(string barcode, CancellationToken ct = default);
    /// <summary>Returns the new ProductId.</summary>
    Task<int> CreateAsync(UpsertProductDto dto, int createdByUserId, CancellationToken ct = default);
    /// <summary>
    /// Update reuses the upsert DTO that CreateAsync takes, so it sends the full product
    /// definition.
    /// </summary>
    Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default);
    /// <summary>
    /// Deletes a product by id.
    /// </summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Batches with remaining stock for one product.
    /// </summary>
    Task<IReadOnlyList<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default);
}
