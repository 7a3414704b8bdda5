using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services
{
    /// <summary>
    /// Pack, unit, scheme, weighed-product, variant, migration and per-unit report operations for
    /// one business live in this one service.
    /// </summary>
    public interface IProductUnitService
    {
        /// <summary>Current pack/fraction features for this business.</summary>
        Task<ProductUnitFeaturesDto> GetFeaturesAsync(CancellationToken ct = default);
        /// <summary>
        /// This takes the same shape GetFeaturesAsync returns. ApplyPresetAsync is the other way to
        /// set these features, by filling them from a named preset.
        /// </summary>
        Task SaveFeaturesAsync(ProductUnitFeaturesDto features, CancellationToken ct = default);
        /// <summary>Apply a preset ("Type A"/"Type B"/"Custom") and return the resulting features.</summary>
        Task<ProductUnitFeaturesDto> ApplyPresetAsync(string preset, CancellationToken ct = default);

        /// <summary>A product's pack info (parent unit, pack size, brand).</summary>
        Task<ProductPackInfoDto> GetPackInfoAsync(int productId, CancellationToken ct = default);
        /// <summary>Set a parent product's pack conversion + brand. Refuses when a conversion decision is locked.</summary>
        Task SavePacksAsync(int productId, IReadOnlyList<ProductPackDto> packs, CancellationToken ct = default);

        /// <summary>The unit options a product can be sold in. priceType = Retail →
        /// pack/saleable pricing; otherwise base-unit costing. The product's MRP is
        /// the per-base-unit rate (cost increases to MRP; selling price is per line).</summary>
        Task<IReadOnlyList<ProductUnitChoiceDto>> GetUnitChoicesAsync(int productId, string? priceType = null, CancellationToken ct = default);

        /// <summary>Scan-to-pack: find the product + unit a scanned barcode belongs to.
        /// Checks per-pack barcodes first and falls back to the product's own barcode
        /// (where BaseUnitId IsBase). Returns null when the code isn't recognised.</summary>
        Task<UnitBarcodeHitDto?> FindByUnitBarcodeAsync(string barcode, CancellationToken ct = default);

        /// <summary>Mixed stock for a warehouse: total remaining + per-unit breakdown (each
        /// pool shown as carton/packet/single, not raw pcs), plus the single-equivalent.</summary>
        Task<MixedQuantityDto> GetMixedStockAsync(int productId, int warehouseId, CancellationToken ct = default);

        /// <summary>Format a base-unit quantity as mixed packs-and-pieces using the
        /// product's configured packs, e.g. 250 → "1 Cartage + 50 Packet".</summary>
        Task<string> FormatQuantityAsync(int productId, decimal baseQty, CancellationToken ct = default);

        /// <summary>Break a pack: convert pack into loose units. Sales access unit
        /// exchange + single-unit fallback (which seeds a pack from loose).</summary>
        Task<StockPackBreakDto> BreakPackAsync(BreakPackRequestDto request, int userId, CancellationToken ct = default);

        // ── Break register ──
        Task<IReadOnlyList<StockPackBreakDto>> GetBreaksAsync(DateTime from, DateTime to, int? productId = null, CancellationToken ct = default);

        // ── Sales schemes ──
        Task<IReadOnlyList<SalesSchemeDto>> GetSchemesAsync(int? productId = null, bool activeOnly = false, CancellationToken ct = default);
        /// <summary>
        /// The scheme id is passed separately from the upsert DTO, while SaveWeighedAsync takes
        /// only a DTO.
        /// </summary>
        Task<int> SaveSchemeAsync(int id, UpsertSalesSchemeDto dto, CancellationToken ct = default);
        Task DeleteSchemeAsync(int id, CancellationToken ct = default);
        /// <summary>Best bonus a sale qualifies for (0 = none). Poster applies it by unit.</summary>
        Task<SchemeBonusDto> GetBonusAsync(int productId, int unitId, decimal qty, DateTime date, CancellationToken ct = default);

        // ── Weighed products ──
        Task<WeighedProductDto?> GetWeighedAsync(int productId, CancellationToken ct = default);
        /// <summary>
        /// There is no id parameter, so the DTO alone carries the product. Callers must handle
        /// GetWeighedAsync returning null before editing.
        /// </summary>
        Task SaveWeighedAsync(WeighedProductDto dto, CancellationToken ct = default);

        // ── Variants ──
        Task<IReadOnlyList<ProductVariantDto>> GetVariantsAsync(int templateProductId, CancellationToken ct = default);
        /// <summary>
        /// This creates several variants in one call and returns them as a list, so callers need
        /// not query GetVariantsAsync again.
        /// </summary>
        Task<IReadOnlyList<ProductVariantDto>> CreateVariantsAsync(CreateVariantsDto dto, CancellationToken ct = default);

        // ── Legacy migration (late rollout) ──
        Task<IReadOnlyList<UnitMigrationRowDto>> PreviewMigrationAsync(CancellationToken ct = default);
        /// <summary>
        /// Call PreviewMigrationAsync first to see the rows involved. This takes no filter, so it
        /// cannot be limited to a subset of products.
        /// </summary>
        Task<UnitMigrationResultDto> RunMigrationAsync(CancellationToken ct = default);

        // ── In-unit reporting (preserved packing, breaks only on export) ──
        Task<IReadOnlyList<UnitStockRowDto>> GetStockByUnitAsync(int warehouseId = 0, int? categoryId = null, CancellationToken ct = default);
        /// <summary>
        /// This takes no warehouse filter, unlike GetStockByUnitAsync, whose warehouseId defaults
        /// to 0. Sales and purchases share UnitMovementRowDto, so one grid can show either.
        /// </summary>
        Task<IReadOnlyList<UnitMovementRowDto>> GetSalesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default);
        Task<IReadOnlyList<UnitMovementRowDto>> GetPurchasesByUnitAsync(DateTime from, DateTime to, CancellationToken ct = default);
    }
}
