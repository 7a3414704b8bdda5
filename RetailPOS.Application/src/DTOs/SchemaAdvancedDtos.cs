/*
 * Immutable records that carry data for break-pack stock conversions and buy-and-get-free sales
 * schemes. The break-pack request holds only ids and quantities, while the other two records pair
 * ids with name strings for units, products and warehouses.
 */
namespace RetailPOS.Application.DTOs;

// ── BREAK-PACK DTOs ──
public record BreakPackRequestDto(
    int  WarehouseId,
    int  ProductId,
    int  FromUnitId,   // pack unit
    decimal FromQty,
    int  ToUnitId,     // pcs unit
    string? Notes = null,
    DateTime? DocDate = null,
    int? ToProductId = null // Target product in the conversion chain
);

/// <summary>
/// Units and warehouse appear here only as names; ToProductName defaults to null when omitted.
/// </summary>
public record StockPackBreakDto(
    int    Id,
    string DocNo,
    DateTime DocDate,
    string WarehouseName,
    int    ProductId,
    string ProductName,
    string FromUnit,
    decimal FromQty,
    string ToUnit,
    decimal ToQty,
    decimal BaseQty,
    string? Notes,
    string? ToProductName = null
);

// ── SALES SCHEME DTOs ──
public record SalesSchemeDto(
    int Id,
    string Name,
    int ProductId,
    string ProductName,
    decimal BuyQty,
    int    BuyUnitId,
    string BuyUnit,
    decimal FreeQty,
    int    FreeUnitId,
    string FreeUnit,
    bool   RepeatForMultiples,
    DateTime? FromDate,
    DateTime? ToDate,
    bool IsActive
);
