namespace RetailPOS.Application.DTOs;

/// <summary>
/// Date pentru crearea unui tanc de fuel. <see cref="WaterAlertMm"/> null
/// dacă tanc-ul nu are senzor de apă.
/// </summary>
public record CreateTankDto(
    string Code,
    string Name,
    int WarehouseId,
    int ProductId,
    decimal CapacityLiters,
    decimal DeadStockLiters,
    decimal SafeStockLiters,
    bool IsActive,
    decimal? WaterAlertMm = null,
    // Tank setup's opening stock: liters in the tank on the date, at the cost per liter.
    decimal? OpeningStockLiters = null,
    DateTime? OpeningStockDate = null,
    decimal? OpeningCostPerLiter = null);
