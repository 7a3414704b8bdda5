/*
 * Immutable positional records that carry a daily pump dashboard snapshot, per-product fuel prices
 * and a daily sales report made of keyed sections, each wrapping a ReportResultDto.
 */
namespace RetailPOS.Application.DTOs;

public record PumpDashboardDto(DateTime Date, IReadOnlyList<DashboardFuelDto> Fuels,
    IReadOnlyList<DashboardMoneyDto> Collections, IReadOnlyList<DashboardTankDto> Tanks,
    IReadOnlyList<string> Alerts, decimal CashDifferenceToday, int OpenShifts);
public record DashboardFuelDto(string ProductName, decimal Liters, decimal Amount);
public record DashboardMoneyDto(string Mode, decimal Amount);
/// <summary>
/// PercentFull and BelowSafeStock are supplied by whoever builds the record, not derived here from
/// StockLiters and CapacityLiters.
/// </summary>
public record DashboardTankDto(string TankName, string ProductName, decimal StockLiters,
    decimal CapacityLiters, decimal PercentFull, bool BelowSafeStock);

public record FuelProductPriceDto(int ProductId, string ProductName, decimal PricePerLiter);
public record DailySalesReportDto(DateTime Date, IReadOnlyList<DsrSectionDto> Sections);
public record DsrSectionDto(string Key, ReportResultDto Result);
