/*
 * Positional record for one import row: its row number; text code, name, category, brand and three
 * unit names; required cost and sale prices; and nullable barcode, minimum sale price, tax rate
 * percent, opening stock and warehouse.
 */
namespace RetailPOS.Application.DTOs;

public record ProductImportRowDto(
    int RowNumber,
    string Code,
    string? Barcode,
    string Name,
    string Category,
    string Brand,
    string BaseUnit,
    string SalesUnit,
    string PurchaseUnit,
    decimal CostPrice,
    decimal SalePrice,
    decimal? MinSalePrice,
    decimal? TaxRatePercent,
    decimal? OpeningStock,
    string? Warehouse);
