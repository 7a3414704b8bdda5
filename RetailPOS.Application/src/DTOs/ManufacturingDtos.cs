/*
 * Immutable records for production orders: a request to produce a quantity from a bill of
 * materials in a warehouse, and a result that adds status, total material cost and the consumed
 * component lines.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Notes is the only nullable field, so every other value must be supplied.
/// </summary>
public record CreateProductionOrderDto(
    int    BillOfMaterialId,
    decimal QtyToProduce,
    int    WarehouseId,
    DateTime ScheduledDate,
    string?  Notes);

/// <summary>One row per raw-material line consumed by a production order.</summary>
public record ProductionOrderLineResultDto(
    int    ComponentProductId,
    string ComponentProductName,
    decimal QtyConsumed,
    string  UnitAbbreviation,
    decimal UnitCostAtConsumption,
    decimal LineCost);

/// <summary>
/// CompletedDate and CancellationReason are nullable, so they may be empty. Status travels as plain
/// text.
/// </summary>
public record ProductionOrderResultDto(
    int      Id,
    string   OrderNo,
    DateTime ScheduledDate,
    DateTime? CompletedDate,
    int      FinishedProductId,
    string   FinishedProductName,
    decimal  QtyToProduce,
    string   OutputUnitAbbreviation,
    int      WarehouseId,
    string   WarehouseName,
    string   Status,
    decimal  TotalMaterialCost,
    string?  Notes,
    string?  CancellationReason,
    IReadOnlyList<ProductionOrderLineResultDto> Lines);
