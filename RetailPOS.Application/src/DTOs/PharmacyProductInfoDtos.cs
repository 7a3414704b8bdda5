namespace RetailPOS.Application.DTOs;

/// <summary>What to check for dispensing: the sale lines plus the sale's pharmacy info.</summary>
public record PharmacyCheckRequestDto(
    IReadOnlyList<PharmacyCheckLineDto> Lines,
    PharmacySaleInfoDto Info);

/// <summary>A product's pharmacy details: rack, schedule, generic name, strength, dosage form,
/// maximum retail price, default dosage, counselling notes and its sellable units.
/// Everything except <paramref name="ProductId"/> is optional.</summary>
public record PharmacyProductInfoDto(
    int ProductId,
    string? RackLocation,
    string? DrugSchedule,
    string? GenericName,
    string? Strength,
    string? DosageForm,
    decimal? MaxRetailPrice,
    string? DefaultDosage,
    string? CounsellingNotes,
    IReadOnlyList<PharmacyUnitOptionDto> Units);

/// <summary>One sellable pack of a product: its unit, conversion rate, sale price, whether
/// the price is fixed, and an optional maximum retail price.</summary>
public record PharmacyUnitOptionDto(
    int UnitId,
    string? Abbreviation,
    decimal ConversionRate,
    decimal SalePrice,
    bool IsFixedPrice,
    decimal? MaxRetailPrice);

/// <summary>A per-unit price the user is typing. <paramref name="Price"/> may be null when
/// the unit has no price of its own.</summary>
public record UnitPriceInputDto(int UnitId, decimal? Price);

/// <summary>One batch option for the sell line's batch picker: the stock identity plus which
/// state it is in — expired stock must never sell, near-expiry stock should surface first.</summary>
public record PharmacyBatchOptionDto(
    int Id,
    string BatchNo,
    DateTime? ExpiryDate,
    decimal QuantityAvailable,
    decimal? MaxRetailPrice,
    bool IsExpired,
    bool IsNearExpiry);
