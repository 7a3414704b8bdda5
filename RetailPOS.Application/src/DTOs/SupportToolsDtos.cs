/*
 * Immutable positional records carry support-report results between layers: upcoming due items,
 * safety check statuses, monthly generator fuel use, pump downtime loss estimates and asset
 * depreciation figures.
 */
namespace RetailPOS.Application.DTOs;

public record DueItemDto(DateTime DueDate, string What, string Item, string Reference, int DaysLeft);
public record SafetyCheckDto(string Item, string Status, string Notes);
public record GeneratorMonthDto(int Year, int Month, decimal Hours, decimal DieselLiters, decimal LitersPerHour, int Entries);
public record NozzleDowntimeDto(int PumpId, string PumpName, int Times, decimal Hours, decimal LitersPerHourUsual,
    decimal LostLitersEstimate, decimal LostSalesEstimate);
/// <summary>
/// Each value is stored as passed in, and nothing here checks BookValue against Cost minus
/// Accumulated.
/// </summary>
public record AssetDepreciationDto(int RegisterId, string Name, string TagNo, DateTime Bought, decimal Cost, decimal LifeYears,
    decimal MonthlyDepreciation, decimal Accumulated, decimal BookValue);
