/*
 * Request shape for creating reorders: one warehouse holding several orders, one per supplier,
 * each listing product lines with quantity, unit and unit cost.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>발주서 한 행</summary>
public record ReorderOrderLineDto(
    int     ProductId,
    decimal Qty,
    int     UnitId,
    decimal UnitCost);

/// <summary>
/// One supplier's order.
/// </summary>
public record ReorderOrderDto(
    int                               SupplierId,
    IReadOnlyList<ReorderOrderLineDto> Lines);

public record CreateReorderOrdersDto(
    int                          WarehouseId,
    IReadOnlyList<ReorderOrderDto> Orders);
