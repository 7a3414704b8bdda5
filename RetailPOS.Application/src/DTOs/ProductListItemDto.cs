/*
 * Carries one product row for list views: codes, names, unit, stock, prices, activity and tax
 * fields.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Every parameter after IsActive has a default, so callers may omit them.
/// </summary>
public record ProductListItemDto(
    int Id,
    string Code,
    string? Barcode,
    string Name,
    string? CategoryName,
    string? BrandName,
    string UnitAbbreviation,
    decimal CurrentStock,
    decimal SalePrice,
    bool IsActive,
    int SalesUnitId = 0,
    int CategoryId = 0,
    string? ImagePath = null,
    bool IsService = false,
    decimal CostPrice = 0m,
    decimal? LastPurchasePrice = null,
    decimal TaxRatePercent = 0m,
    string TaxCategoryCode = "S",
    decimal EstimatedPurchaseUnitCost = 0m
);
