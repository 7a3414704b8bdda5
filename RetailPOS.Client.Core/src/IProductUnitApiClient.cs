/*
 * Reaches the product-unit features from the client. The feature switches are read and saved as
 * one ProductUnitFeaturesDto, and ApplyPresetAsync returns the switches a named preset fills in. A
 * product's pack levels are read as ProductPackInfoDto and saved as a whole list.
 * GetUnitChoicesAsync lists each unit with price and cost for an optional price type.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of product units: unit features, packs, unit choices and barcodes, mixed stock, pack breaking, sales schemes, weighed items, variants and the unit migration.</summary>
public interface IProductUnitApiClient
{
    Task<ProductUnitFeaturesDto> GetFeaturesAsync(CancellationToken ct = default);
    Task SaveFeaturesAsync(ProductUnitFeaturesDto features, CancellationToken ct = default);
    Task<ProductUnitFeaturesDto> ApplyPresetAsync(string preset, CancellationToken ct = default);
    Task<ProductPackInfoDto> GetPackInfoAsync(int productId, CancellationToken ct = default);
    Task SavePacksAsync(int productId, IReadOnlyList<ProductPackDto> packs, CancellationToken ct = default);
    Task<IReadOnlyList<ProductUnitChoiceDto>> GetUnitChoicesAsync(int productId, string? priceType = null, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable; a hit carries the product, the unit and its factor to the base unit.
    /// </summary>
    Task<UnitBarcodeHitDto?> FindByUnitBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<MixedQuantityDto> GetMixedStockAsync(int productId, int warehouseId, CancellationToken ct = default);
    /// <summary>
    /// Turns a base-unit quantity into packs-and-pieces text for that product, the same kind of
    /// text MixedQuantityDto carries.
    /// </summary>
    Task<string> FormatQuantityAsync(int productId, decimal baseQty, CancellationToken ct = default);
    /// <summary>
    /// Breaking a pack needs the acting user's id; past breaks are listed by date range, optionally
    /// for one product.
    /// </summary>
    Task<StockPackBreakDto> BreakPackAsync(BreakPackRequestDto request, int userId, CancellationToken ct = default);
    Task<IReadOnlyList<StockPackBreakDto>> GetBreaksAsync(DateTime from, DateTime to, int? productId = null, CancellationToken ct = default);
    Task<IReadOnlyList<SalesSchemeDto>> GetSchemesAsync(int? productId = null, bool activeOnly = false, CancellationToken ct = default);
    Task<int> SaveSchemeAsync(int id, UpsertSalesSchemeDto dto, CancellationToken ct = default);
    Task DeleteSchemeAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Works out the scheme bonus for a quantity in a given unit on a given date.
    /// </summary>
    Task<SchemeBonusDto> GetBonusAsync(int productId, int unitId, decimal qty, DateTime date, CancellationToken ct = default);
    Task<WeighedProductDto> GetWeighedAsync(int productId, CancellationToken ct = default);
    Task SaveWeighedAsync(WeighedProductDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<ProductVariantDto>> GetVariantsAsync(int templateProductId, CancellationToken ct = default);
    Task<IReadOnlyList<ProductVariantDto>> CreateVariantsAsync(CreateVariantsDto dto, CancellationToken ct = default);
    /// <summary>
    /// The unit migration has a preview returning rows and a run returning a result; neither takes
    /// arguments.
    /// </summary>
    Task<IReadOnlyList<UnitMigrationRowDto>> PreviewMigrationAsync(CancellationToken ct = default);
    Task<UnitMigrationResultDto> RunMigrationAsync(CancellationToken ct = default);
    Task<IReadOnlyList<UnitStockRowDto>> GetStockByUnitAsync(int warehouseId = 0, int? categoryId = null, CancellationToken ct = default);
    Task<IReadOnlyList<UnitMovementRowDto>> GetSalesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<UnitMovementRowDto>> GetPurchasesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default);
}
