using System.ComponentModel.DataAnnotations;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Stock figures are in liters; equality of positional fields drives record equality and
/// deconstruction order.
/// </summary>
public record TankDto(
    int Id,
    string Code,
    string Name,
    int WarehouseId,
    string WarehouseName,
    int ProductId,
    string ProductName,
    decimal CapacityLiters,
    decimal DeadStockLiters,
    decimal SafeStockLiters,
    decimal CurrentStockLiters,
    bool IsActive,
    // Water-level alert; null = not configured.
    decimal? WaterAlertMm = null,
    // When the tank's opening stock was taken; null = none recorded.
    DateTime? OpeningStockDate = null
)
{
    /// <summary>
    /// Inclusive check: a tank holding exactly the safe stock already counts as below it.
    /// </summary>
    public bool IsBelowSafeStock => CurrentStockLiters <= SafeStockLiters;
}
