/*
 * Defines immutable records carrying one product's full detail (units, prices, stock limits, tax,
 * pharmacy and language fields) and the unit options that can be offered for it.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Every parameter after OpeningStock has a default, so callers may omit them. Record equality
/// compares AvailableUnits by list reference, not by its contents.
/// </summary>
public record ProductDetailDto(
    int Id, string Code, string? Barcode, string Name,
    int CategoryId, int? BrandId, int BaseUnitId, int SalesUnitId, int PurchaseUnitId,
    decimal CostPrice, decimal SalePrice, decimal MinSalePrice,
    int TaxRateId, bool TracksBatches, decimal ReorderLevel, decimal MaxStockLevel,
    string? ImagePath, bool IsActive, decimal OpeningStock,
    string FbrHsCode = "", string FbrSaleTypeCode = "T1000075", string FbrUomCode = "U1000087",
    // ── Pharmacy fields (null / defaults for non-pharmacy products) ───────
    string? GenericName         = null,
    string  DrugSchedule        = "OTC",
    string? Manufacturer        = null,
    string? DosageForm          = null,
    string? Strength            = null,
    bool    RequiresColdChain   = false,
    bool    IsService           = false,
    decimal TaxRatePercent      = 0m,
    // ── Purchase unit display ──
    string  PurchaseUnitAbbreviation = "",
    decimal EstimatedPurchaseUnitCost = 0m,
    IReadOnlyList<ProductUnitOptionDto>? AvailableUnits = null,
    // ── Multi-language names (null when not configured) ───────────────────
    string? NameArabic = null,
    string? NameUrdu   = null);

/// <summary>
/// One selectable unit; ConversionRate is stored as given, with no range check.
/// </summary>
public record ProductUnitOptionDto(int Id, string Abbreviation, decimal ConversionRate);
