/*
 * Exposes the product unit service to the desktop admin windows through the same client interface.
 * The calls cover unit feature settings, pack definitions, unit choices and barcode lookup, pack
 * breaking, sales schemes and bonuses, weighed items, variants, unit migration and per-unit
 * reports. Each member is an expression-bodied pass-through on the stored service that returns its
 * task directly, so nothing is awaited, cached or converted here. The adapter adds no checks, so
 * any argument validation belongs to the service.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Multi-unit direct adapter.
/// Wraps the <see cref="IProductUnitService"/> so the Desktop
/// admin windows call the same <see cref="IProductUnitApiClient"/> interface.
/// </summary>
public class DirectProductUnitApiClient : IProductUnitApiClient
{
    /// <summary>
    /// Set once by the constructor and used by every member; all calls share this one service
    /// instance.
    /// </summary>
    private readonly IProductUnitService _s;

    public DirectProductUnitApiClient(IProductUnitService service)
    {
        _s = service;
    }

    public Task<ProductUnitFeaturesDto> GetFeaturesAsync(CancellationToken ct = default) => _s.GetFeaturesAsync(ct);
    public Task SaveFeaturesAsync(ProductUnitFeaturesDto features, CancellationToken ct = default) => _s.SaveFeaturesAsync(features, ct);
    /// <summary>
    /// Passes the preset name through and returns the ProductUnitFeaturesDto the service produces
    /// for it.
    /// </summary>
    public Task<ProductUnitFeaturesDto> ApplyPresetAsync(string preset, CancellationToken ct = default) => _s.ApplyPresetAsync(preset, ct);

    public Task<ProductPackInfoDto> GetPackInfoAsync(int productId, CancellationToken ct = default) => _s.GetPackInfoAsync(productId, ct);
    /// <summary>
    /// The pack list is forwarded as the same IReadOnlyList reference, together with the product
    /// id; the adapter makes no copy of it.
    /// </summary>
    public Task SavePacksAsync(int productId, IReadOnlyList<ProductPackDto> packs, CancellationToken ct = default) => _s.SavePacksAsync(productId, packs, ct);

    /// <summary>
    /// priceType defaults to null and is forwarded unchanged, so leaving it out and passing null
    /// reach the service in the same way.
    /// </summary>
    public Task<IReadOnlyList<ProductUnitChoiceDto>> GetUnitChoicesAsync(int productId, string? priceType = null, CancellationToken ct = default)
        => _s.GetUnitChoicesAsync(productId, priceType, ct);
    public Task<UnitBarcodeHitDto?> FindByUnitBarcodeAsync(string barcode, CancellationToken ct = default) => _s.FindByUnitBarcodeAsync(barcode, ct);
    public Task<MixedQuantityDto> GetMixedStockAsync(int productId, int warehouseId, CancellationToken ct = default) => _s.GetMixedStockAsync(productId, warehouseId, ct);
    public Task<string> FormatQuantityAsync(int productId, decimal baseQty, CancellationToken ct = default) => _s.FormatQuantityAsync(productId, baseQty, ct);

    /// <summary>
    /// The acting user id is passed separately from the request; the adapter does not fill it in or
    /// check it.
    /// </summary>
    public Task<StockPackBreakDto> BreakPackAsync(BreakPackRequestDto request, int userId, CancellationToken ct = default) => _s.BreakPackAsync(request, userId, ct);
    public Task<IReadOnlyList<StockPackBreakDto>> GetBreaksAsync(DateTime from, DateTime to, int? productId = null, CancellationToken ct = default) => _s.GetBreaksAsync(from, to, productId, ct);

    public Task<IReadOnlyList<SalesSchemeDto>> GetSchemesAsync(int? productId = null, bool activeOnly = false, CancellationToken ct = default) => _s.GetSchemesAsync(productId, activeOnly, ct);
    public Task<int> SaveSchemeAsync(int id, UpsertSalesSchemeDto dto, CancellationToken ct = default) => _s.SaveSchemeAsync(id, dto, ct);
    public Task DeleteSchemeAsync(int id, CancellationToken ct = default) => _s.DeleteSchemeAsync(id, ct);
    /// <summary>
    /// Product, unit, quantity and date are forwarded unchanged, and the service computes the whole
    /// bonus result.
    /// </summary>
    public Task<SchemeBonusDto> GetBonusAsync(int productId, int unitId, decimal qty, DateTime date, CancellationToken ct = default) => _s.GetBonusAsync(productId, unitId, qty, date, ct);

    public Task<WeighedProductDto> GetWeighedAsync(int productId, CancellationToken ct = default) => _s.GetWeighedAsync(productId, ct);
    public Task SaveWeighedAsync(WeighedProductDto dto, CancellationToken ct = default) => _s.SaveWeighedAsync(dto, ct);

    public Task<IReadOnlyList<ProductVariantDto>> GetVariantsAsync(int templateProductId, CancellationToken ct = default) => _s.GetVariantsAsync(templateProductId, ct);
    public Task<IReadOnlyList<ProductVariantDto>> CreateVariantsAsync(CreateVariantsDto dto, CancellationToken ct = default) => _s.CreateVariantsAsync(dto, ct);

    public Task<IReadOnlyList<UnitMigrationRowDto>> PreviewMigrationAsync(CancellationToken ct = default) => _s.PreviewMigrationAsync(ct);
    public Task<UnitMigrationResultDto> RunMigrationAsync(CancellationToken ct = default) => _s.RunMigrationAsync(ct);

    /// <summary>
    /// The defaults, warehouseId 0 and categoryId null, reach the service as they are; the adapter
    /// gives 0 no meaning of its own.
    /// </summary>
    public Task<IReadOnlyList<UnitStockRowDto>> GetStockByUnitAsync(int warehouseId = 0, int? categoryId = null, CancellationToken ct = default) => _s.GetStockByUnitAsync(warehouseId, categoryId, ct);
    public Task<IReadOnlyList<UnitMovementRowDto>> GetSalesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default) => _s.GetSalesByUnitAsync(from, to, ct);
    public Task<IReadOnlyList<UnitMovementRowDto>> GetPurchasesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default) => _s.GetPurchasesByUnitAsync(from, to, ct);
}
