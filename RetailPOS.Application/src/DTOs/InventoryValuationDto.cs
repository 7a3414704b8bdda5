/*
 * Declares positional records for product variants, weighed products, and per-unit stock and
 * movement rows; they hold data only, with value equality and no behavior.
 */
namespace RetailPOS.Application.DTOs;

public record ProductVariantDto(int ProductId, string Code, string Barcode, string Name, string Label, decimal SalePrice, bool IsActive);
public record WeighedProductDto(int ProductId, bool SoldByWeight, decimal TareWeight);
public record UnitStockRowDto(int ProductId, string Code, string Name, string CategoryName, string BaseUnit, decimal BaseQty,
    string MixedText, decimal CartonQty, decimal PackQty, decimal PieceQty, decimal StockValue);
/// <summary>
/// Shares the unit-quantity fields of the stock row, but ends with Amount instead of StockValue and
/// has no CategoryName.
/// </summary>
public record UnitMovementRowDto(int ProductId, string Code, string Name, string BaseUnit, decimal BaseQty,
    string MixedText, decimal CartonQty, decimal PackQty, decimal PieceQty, decimal Amount);
