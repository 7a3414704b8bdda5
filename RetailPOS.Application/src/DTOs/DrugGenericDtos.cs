/*
 * Immutable records that carry drug generic data, alternative product listings and per-unit sale
 * prices.
 */
namespace RetailPOS.Application.DTOs;

public record DrugGenericDto(
    int    Id,
    string Name,
    string? AllergyGroup,
    string? TherapeuticClass,
    string? Notes,
    bool   IsActive,
    int    ProductCount);

/// <summary>
/// A caller that omits IsActive gets an active generic, since the parameter defaults to true.
/// </summary>
public record UpsertDrugGenericDto(
    string  Name,
    string? AllergyGroup,
    string? TherapeuticClass,
    string? Notes,
    bool    IsActive = true);

public record DrugAlternativeDto(
    int     ProductId,
    string  Name,
    string? GenericName,
    string? Strength,
    string? DosageForm,
    string? Manufacturer,
    decimal SalePrice,
    decimal Stock,
    string? RackLocation,
    bool    SameStrength);

/// <summary>
/// FixedSalePrice may be null, but ConvertedSalePrice is non-nullable and always has a value.
/// </summary>
public record ProductUnitPriceDto(
    int     UnitId,
    string  UnitAbbreviation,
    decimal ConversionRate,
    decimal? FixedSalePrice,
    decimal ConvertedSalePrice);
