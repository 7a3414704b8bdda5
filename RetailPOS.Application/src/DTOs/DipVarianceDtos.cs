namespace RetailPOS.Application.DTOs;

// Dip & Variance DTOs

public record DipVariancePoolDto(
    int ProductId, int WarehouseId, string ProductName, string TankNames,
    DateTime? AsOf, decimal? DipLiters, decimal BookLiters, decimal? VarianceLiters,
    decimal UnitCost, decimal? Amount, bool AllTanksDipped);

/// <summary>
/// Unlike the pool record, dip, variance and amount are non-nullable here, so a posted entry always
/// carries a dip reading; voucher number and notes may be absent.
/// </summary>
public record TankVariancePostingDto(
    int Id, DateTime AsOf, string ProductName, decimal BookLiters, decimal DipLiters,
    decimal VarianceLiters, decimal Amount, string? VoucherNo, string? Notes);

// Tank forecast / reorder suggestion

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record TankForecastDto(
    string ProductName, string TankNames, decimal CapacityLiters, decimal CurrentLiters,
    decimal SafeStockLiters, decimal DeadStockLiters, decimal AverageDailySales,
    decimal? DaysToSafeStock, decimal? DaysToDeadStock, decimal SuggestedOrderLiters);
#endif
