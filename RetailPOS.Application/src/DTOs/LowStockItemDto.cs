/*
 * Immutable record carrying one product's current stock, reorder level and shortfall quantity.
 */
namespace RetailPOS.Application.DTOs;

public record LowStockItemDto(
    int     ProductId,
    string  ProductName,
    string? UnitAbbreviation,
    decimal CurrentStock,
    decimal ReorderLevel,
    decimal ShortfallQty
);
