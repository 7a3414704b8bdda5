namespace RetailPOS.Application.DTOs;

/// <summary>
/// The shop owner's unit and pack switches (see <c>ProductUnitFeatureRules</c>), each off by
/// default, with the name of the preset they were last filled from.
/// </summary>
public record ProductUnitFeaturesDto(
    bool Packs,
    bool UnitPrices,
    bool MixedQty,
    bool BreakPack,
    bool PurchaseSchemes,
    bool SaleSchemes,
    bool Weighed,
    bool Variants,
    string? Preset);

/// <summary>
/// One unit level of a product: its factor to the base unit, its own barcode and default
/// flags, and the per-unit tier prices (null when the level has none of its own).
/// </summary>
public record ProductPackDto(
    int UnitId,
    string UnitName,
    string Abbreviation,
    int Level,
    decimal Factor,
    string? Barcode,
    bool IsDefaultSalesUnit,
    bool IsDefaultPurchaseUnit,
    bool IsVariablePack,
    decimal? RetailPrice,
    decimal? WholesalePrice,
    decimal? SpecialPrice);

/// <summary>
/// The pack structure a product is sold and stocked in. A variant shares its template's
/// structure, so ProductId names the product that owns the levels.
/// </summary>
public record ProductPackInfoDto(
    int ProductId,
    string ProductName,
    int BaseUnitId,
    IReadOnlyList<ProductPackDto> Packs,
    bool IsVariant = false);

/// <summary>
/// A unit a product can be sold or moved in, with its selling price for the asked price type
/// and the cost of one such unit.
/// </summary>
public record ProductUnitChoiceDto(
    int UnitId,
    string Abbreviation,
    decimal Factor,
    string? Barcode,
    decimal Price,
    decimal Cost,
    bool IsDefaultSalesUnit,
    bool IsDefaultPurchaseUnit,
    bool IsVariablePack);

/// <summary>The product and unit a scanned pack barcode belongs to.</summary>
public record UnitBarcodeHitDto(int ProductId, int UnitId, string Abbreviation, decimal Factor);

/// <summary>A base-unit quantity and its mixed packs-and-pieces text, e.g. "1 Carton + 50 Packet".</summary>
public record MixedQuantityDto(decimal BaseQty, string Text);
