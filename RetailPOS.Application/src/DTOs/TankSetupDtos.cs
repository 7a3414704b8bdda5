/*
 * Positional records that carry fuel tank and pump data: dip count results with postings, pump
 * setup check items, manual tank adjustments and per-product tank forecasts.
 */
namespace RetailPOS.Application.DTOs;
public record TankCountResultDto(
    int DipsRecorded,
    IReadOnlyList<TankVariancePostingDto> Postings,
    IReadOnlyList<string> Messages,
    IReadOnlyList<string> Warnings);
public record PumpSetupCheckDto(
    string Key,
    bool   Done,
    string Detail);

/// <summary>
/// TankId is nullable, so an adjustment can name only a product and warehouse.
/// </summary>
public record ManualTankAdjustmentDto(
    int     ProductId,
    int     WarehouseId,
    int?    TankId,
    decimal Liters,
    string  Reason);

/// <summary>
/// Both day estimates are nullable, so a forecast can leave them unset.
/// </summary>
public record TankForecastDto(
    string   ProductName,
    string   TankNames,
    decimal  CapacityLiters,
    decimal  CurrentLiters,
    decimal  SafeStockLiters,
    decimal  DeadStockLiters,
    decimal  AverageDailySales,
    decimal? DaysToSafeStock,
    decimal? DaysToDeadStock,
    decimal  SuggestedOrderLiters);
