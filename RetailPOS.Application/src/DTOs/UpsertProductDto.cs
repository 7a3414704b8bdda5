namespace RetailPOS.Application.DTOs;

/// <summary>
/// Used for both Create and Update product operations.
/// Excludes server-managed fields: StockQty, AvgCost, DateAdded.
/// OpeningStock is only meaningful for Create; ignored on Update.
/// </summary>
public record UpsertProductDto(
    string Code,
    string? Barcode,
    string  Name,
    int     CategoryId,
    int?    BrandId,
    int     BaseUnitId,
    int     SalesUnitId,
    int     PurchaseUnitId,
    decimal CostPrice,
    decimal SalePrice,
    decimal MinSalePrice,
    int     TaxRateId,
    bool    TracksBatches,
    decimal ReorderLevel,
    decimal MaxStockLevel,
    string? ImagePath,
    bool    IsActive,
    // Only applied on Create — on Update, stock changes go through a Purchase/Adjustment
    decimal? OpeningStock,
    int?    OpeningStockWarehouseId,
    // ── FBR Integration ─────────────────────────────────────
    // Sent as-is in the FBR payload.
    string? FbrHsCode = null,
    // FBR POS API field name — values: 3 = Wastage, 18 = Non-Applicable,
    // 27 = Exempt Goods, 30 = Goods at Fixed ST Rate.
    string? FbrSaleTypeCode = null,
    // "Numbers, Pieces, Units" | "Kilogram" | "Milliliter" | "Bottle"
    string? FbrUomCode = null,
    // ── Pharmacy / Medicine Fields ────────────────────────────────────
    string? GenericName = null,
    string? DrugSchedule = null,          // "None" | "OTC" | "Rx"
    string? Manufacturer = null,
    string? DosageForm = null,
    string? Strength = null,
    bool?   RequiresColdChain = null,
    // ── Service Flag ──────────────────────────────────────────────────
    bool    IsService = false,
    // ── Localization Fields ───────────────────────────────────────────
    string? NameArabic = null,
    string? NameUrdu   = null,
    // ── Create only: also post the opening stock's value to the books ──
    bool    PostOpeningStockToBooks = false
);
