/*
 * Client contract for moving fuel by tanker from depots to stations. A trip begins with
 * LoadTankerAsync and can then be dispatched, completed or cancelled. Deliveries are created and
 * later confirmed within a shift session, cancelled or reversed. Stock differences are recorded as
 * adjustments, which are then approved or rejected. Every report call takes the same
 * FuelReportFilterDto, so a single filter object can drive all report screens, while alerts and
 * the tolerance setting take no filter.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Client for the HSD distribution-and-dispatch endpoints (/api/fuel-distribution).
/// </summary>
public interface IFuelDistributionApiClient
{
    // ── Tankers ──
    Task<List<TankerDto>> GetTankersAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// A single tanker is fetched by id and comes back as the same TankerDto type used by the list.
    /// </summary>
    Task<TankerDto> GetTankerAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Create and update share UpsertTankerDto. Maintenance is switched separately with a bool, not
    /// through that DTO.
    /// </summary>
    Task<int> CreateTankerAsync(UpsertTankerDto dto, CancellationToken ct = default);
    Task UpdateTankerAsync(int id, UpsertTankerDto dto, CancellationToken ct = default);
    Task SetTankerMaintenanceAsync(int id, bool underMaintenance, CancellationToken ct = default);

    // ── Lookups ──
    Task<List<FuelDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);
    Task<List<FuelProductOptionDto>> GetFuelProductsAsync(CancellationToken ct = default);
    /// <summary>
    /// Depots and stations share FuelPartyOptionDto, so one picker type serves both ends of a trip.
    /// </summary>
    Task<List<FuelPartyOptionDto>> GetDepotsAsync(CancellationToken ct = default);
    Task<List<FuelPartyOptionDto>> GetStationsAsync(CancellationToken ct = default);
    /// <summary>
    /// Storage warehouses use their own option DTO, separate from depots and stations.
    /// </summary>
    Task<List<FuelWarehouseOptionDto>> GetStorageWarehousesAsync(CancellationToken ct = default);

    /// <summary>Creates any missing default HSD + Petrol products. Returns the count created.</summary>
    Task<int> EnsureStandardFuelProductsAsync(int createdByUserId, CancellationToken ct = default);

    // ── Trips ──
    /// <summary>Loads a tanker at a depot — creates the tanker-load trip (and dispatches it).</summary>
    Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default);
    /// <summary>
    /// GetTripsAsync narrows the list with the shared report filter, while GetActiveTripsAsync
    /// takes no filter at all.
    /// </summary>
    Task<List<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelTripListItemDto>> GetActiveTripsAsync(CancellationToken ct = default);
    Task<FuelTripDetailDto> GetTripAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Dispatch, complete and cancel each return a FuelTripDetailDto, so a screen can refresh from
    /// the result. Of these, only cancel also records a user id and an optional reason.
    /// </summary>
    Task<FuelTripDetailDto> DispatchTripAsync(int id, CancellationToken ct = default);
    Task<FuelTripDetailDto> CompleteTripAsync(int id, CancellationToken ct = default);
    Task<FuelTripDetailDto> CancelTripAsync(int id, int userId, string? reason, CancellationToken ct = default);

    // ── Deliveries ──
    Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default);
    /// <summary>
    /// Confirmation is the only delivery step that takes a shift session id. Cancel and reverse
    /// take a user id and a nullable reason, and every delivery step returns a FuelDeliveryDto.
    /// </summary>
    Task<FuelDeliveryDto> ConfirmDeliveryAsync(int deliveryId, int shiftSessionId, int userId,
        CancellationToken ct = default);
    Task<FuelDeliveryDto> CancelDeliveryAsync(int deliveryId, int userId, string? reason,
        CancellationToken ct = default);
    Task<FuelDeliveryDto> ReverseDeliveryAsync(int deliveryId, int userId, string? reason,
        CancellationToken ct = default);
    /// <summary>
    /// Deliveries are listed with the same filter type as trips and reports.
    /// </summary>
    Task<List<FuelDeliveryDto>> GetDeliveriesAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    // ── Adjustments ──
    Task<FuelAdjustmentDto> RecordAdjustmentAsync(RecordFuelAdjustmentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Approve and reject both need the acting user's id and accept a nullable note, and both
    /// return the FuelAdjustmentDto.
    /// </summary>
    Task<FuelAdjustmentDto> ApproveAdjustmentAsync(int adjustmentId, int userId, string? note,
        CancellationToken ct = default);
    Task<FuelAdjustmentDto> RejectAdjustmentAsync(int adjustmentId, int userId, string? note,
        CancellationToken ct = default);
    /// <summary>
    /// pendingOnly has no default, so every caller must state it alongside the filter.
    /// </summary>
    Task<List<FuelAdjustmentDto>> GetAdjustmentsAsync(FuelReportFilterDto filter, bool pendingOnly,
        CancellationToken ct = default);

    // ── Settings ──
    Task<decimal> GetTolerancePctAsync(CancellationToken ct = default);
    /// <summary>
    /// The read and write members handle the same decimal setting, so a settings screen can load
    /// with GetTolerancePctAsync and save with this call.
    /// </summary>
    Task SetTolerancePctAsync(decimal pct, CancellationToken ct = default);

    // ── Reports ──
    Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Each report below takes the shared filter and returns its own line type. Customer and
    /// supplier summaries share FuelPartySummaryLineDto.
    /// </summary>
    Task<List<FuelTankerReportLineDto>> GetTankerReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelReconciliationLineDto>> GetReconciliationAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelTripProfitLineDto>> GetTripProfitabilityAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelDailyMovementLineDto>> GetDailyMovementAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    Task<List<FuelStationBalanceLineDto>> GetStationBalancesAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Alerts take no filter, unlike the reports above.
    /// </summary>
    Task<List<FuelAlertDto>> GetAlertsAsync(CancellationToken ct = default);

    // ── Smart fuel sales ──
    Task<FuelStationContextDto> GetStationContextAsync(int customerId, int productId, CancellationToken ct = default);
    /// <summary>
    /// The rate is keyed by supplier and product and is nullable, so the caller must handle a null
    /// result.
    /// </summary>
    Task<decimal?> GetLastPurchaseRateAsync(int supplierId, int productId, CancellationToken ct = default);
}
