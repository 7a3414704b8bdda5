/*
 * Immutable positional records with value equality: brand and unit shapes for reading, and a brand
 * shape for input; a unit may name a base unit with a conversion rate.
 */
namespace RetailPOS.Application.DTOs;

// ─── Brand DTOs ────────────────────────────────────────────────────────────

public record BrandDto(
    int Id,
    string Code,
    string Name,
    string? Country,
    string? Website,
    string? Description,
    int? DefaultTaxRateId,
    string? LogoPath,
    int DisplayOrder,
    bool IsActive,
    int ProductCount
);

/// <summary>
/// Mirrors BrandDto without Id and ProductCount, so an upsert supplies neither the identity nor the
/// product count.
/// </summary>
public record UpsertBrandDto(
    string Code,
    string Name,
    string? Country,
    string? Website,
    string? Description,
    int? DefaultTaxRateId,
    string? LogoPath,
    int DisplayOrder,
    bool IsActive
);

// ─── Unit DTOs ─────────────────────────────────────────────────────────────

public record UnitDto(
    int Id,
    string Code,
    string Name,
    string Abbreviation,
    int? BaseUnitId,
    string? BaseUnitName,
    decimal ConversionRate,
    int DecimalPlaces,
    string UnitType,
    bool UseInSales,
    bool UseInPurchase,
    string? IconPath,
    string? Notes,
    bool IsActive
);
