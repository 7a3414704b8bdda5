using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// QuantityBaseUnit is counted in the product's base unit, and UnitCost is the cost of one such
    /// unit.
    /// </summary>
    public record StockAdjustmentLineInputDto(
        int ProductId,
        decimal QuantityBaseUnit,
        decimal UnitCost,
        string Reason,
        int? ProductBatchId = null);

    /// <summary>
    /// Each line carries its own Reason next to this adjustment-level Reason; Notes may be null.
    /// </summary>
    public record CreateStockAdjustmentDto(
        int WarehouseId,
        string Type,
        string Reason,
        string? Notes,
        IReadOnlyList<StockAdjustmentLineInputDto> Lines);

    /// <summary>
    /// One stock adjustment line as shown back to the user, with the product's name.
    /// </summary>
    public record StockAdjustmentLineResultDto(
        string ProductName,
        decimal QuantityBaseUnit,
        decimal UnitCost,
        string Reason);
}
