/*
 * Immutable positional record of unit fields; BaseUnitId is nullable, so a unit may have no base
 * unit.
 */
namespace RetailPOS.Application.DTOs;

public record UpsertUnitDto(
    string  Code,
    string  Name,
    string  Abbreviation,
    int?    BaseUnitId,
    decimal ConversionRate,
    int     DecimalPlaces,
    string  UnitType,
    bool    UseInSales,
    bool    UseInPurchase,
    string? IconPath,
    string? Notes,
    bool    IsActive
);
