/*
 * Holds one product row's display names, stock, pricing and tax values as a positional record;
 * trailing parameters have defaults, so callers may omit them.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Record equality compares all nineteen positional values, including defaulted ones.
/// </summary>
public record ProductListItemDto(
    int Id,
    string Code,
    string? Barcode,
    string Name,
    string CategoryName,
    string BrandName,
    string UnitAbbreviation,
    decimal CurrentStock,
    decimal SalePrice,
    bool IsActive,
    int SalesUnitId = 0,
    int CategoryId = 0,
    string? ImagePath = null,
    bool IsService = false,
    decimal CostPrice = 0,
    decimal? LastPurchasePrice = null,
    decimal TaxRatePercent = 0,
    string TaxCategoryCode = "S",
    decimal EstimatedPurchaseUnitCost = 0);
