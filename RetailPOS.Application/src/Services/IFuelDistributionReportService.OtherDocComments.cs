/*
 * Declares the read-only fuel-distribution report queries. Every method except the alerts query
 * takes the same FuelReportFilterDto, so a screen can build one filter and pass it to any report.
 * The dashboard returns a single KPI object, and the other reports return read-only lists of
 * report lines. The alerts query takes no filter and returns the alerts current at the time of the
 * call.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Fuel-distribution reports over existing operational tables. Read-only — no writes.
/// </summary>
public interface IFuelDistributionReportService
{
    /// <summary>Dashboard KPIs.</summary>
    Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Tanker movement lines.</summary>
    Task<IReadOnlyList<FuelTankerReportLineDto>> GetTankerReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Loading transactions.</summary>
    Task<IReadOnlyList<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Per-customer summary for the filter. It returns FuelPartySummaryLineDto, the same line type
    /// as the supplier summary below, so both reports are read through one shape.
    /// </summary>
    Task<IReadOnlyList<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Supplier-side counterpart of the customer summary above, taking the same filter and
    /// returning the same line type.
    /// </summary>
    Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Loaded vs delivered reconciliation.</summary>
    Task<IReadOnlyList<FuelReconciliationLineDto>> GetReconciliationAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Trip profitability.</summary>
    Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitabilityAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Per-driver performance.</summary>
    Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Per fuel product summary.</summary>
    Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Daily movement over the filter range.</summary>
    Task<IReadOnlyList<FuelDailyMovementLineDto>> GetDailyMovementAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>On-hand stock balances.</summary>
    Task<IReadOnlyList<FuelStationBalanceLineDto>> GetStationBalancesAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// <summary>Current alerts.</summary>
    Task<IReadOnlyList<FuelAlertDto>> GetAlertsAsync(CancellationToken ct = default);
}
