namespace RetailPOS.Application.DTOs;

// ===================== TANK COUNT =====================
// All amounts are litres.

/// <summary>One underground tank as shown on the tank-count sheet.</summary>
public record TankCountTankDto(
    int TankId,
    string TankName,
    int ProductId,
    int WarehouseId,
    string ProductName,
    decimal CapacityLiters,
    bool HasChart,
    decimal? LastCountedLiters,
    DateTime? LastCountedAt);

/// <summary>One fuel kind with every tank of that kind at one warehouse.
/// The count lines use TankIds, not pools.</summary>
public record TankCountPoolDto(
    int ProductId,
    int WarehouseId,
    string ProductName,
    string TankNames,
    int TankCount,
    decimal BookLiters,
    decimal UnitCost);

/// <summary>
/// The count sheet at CountTime: Pools give book litres and unit cost per fuel and warehouse, while
/// Tanks lists each tank that gets measured.
/// </summary>
public record TankCountSheetDto(
    DateTime CountTime,
    IReadOnlyList<TankCountPoolDto> Pools,
    IReadOnlyList<TankCountTankDto> Tanks);

/// <summary>One measured tank in the tank-count payload.</summary>
public record TankCountLineDto(int TankId, decimal CountedLiters);

/// <summary>
/// The submitted count: Lines carry measured litres keyed by TankId, and BookVariance chooses
/// whether the variance is booked.
/// </summary>
public record SaveTankCountDto(
    DateTime CountTime,
    string? CountedBy,
    string? Notes,
    IReadOnlyList<TankCountLineDto> Lines,
    bool BookVariance);
