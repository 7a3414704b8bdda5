using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Fuel Distribution — karobaari reports (5.0K). Sab kuch wohi <c>FuelTrip</c>
/// /ledgers se u permission-filtered data se banta hai — alag dato model nahi.
/// </summary>
public interface IFuelDistributionReportService
{
    /// 11 - Dashboard: is maheene ki summary + live trips + alerts.
    Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 12 - Tanker report.
    Task<IReadOnlyList<FuelTankerReportLineDto>> GetTankerReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 14 - Loading report (date/product/tanker/driver/score).
    Task<IReadOnlyList<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 15 - Customer (pump/B2B) report — jis customer ka PartyLedger delivery
    /// ke credit se balance pata hai. Yeh Bill Ship ya DeliveryChallan module
    /// PEHLE save kar chuka hoga to yahan tonnage/amount dikhega, warna sirf
    /// delivered liters + trip count dikhega.
    Task<IReadOnlyList<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 15 mirror - Supplier/Depot side: load+receive ko ek supplier ke hisaab
    /// se jama — supplier ka PartyLedger credit side bhi isi se bharta hai.
    Task<IReadOnlyList<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 15.5 - Reconciliation.
    Task<IReadOnlyList<FuelReconciliationLineDto>> GetReconciliationAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 16 - Trip profitability.
    Task<IReadOnlyList<FuelTripProfitLineDto>> GetTripProfitabilityAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 17 - Driver performance.
    Task<IReadOnlyList<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 18 - Fuel product summary.
    Task<IReadOnlyList<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 19 - Daily movement board.
    Task<IReadOnlyList<FuelDailyMovementLineDto>> GetDailyMovementAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 20 - Station balances.
    Task<IReadOnlyList<FuelStationBalanceLineDto>> GetStationBalancesAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 22 - Alerts (live, has a filter-free call surface for the dashboard).
    Task<IReadOnlyList<FuelAlertDto>> GetAlertsAsync(CancellationToken ct = default);
}
