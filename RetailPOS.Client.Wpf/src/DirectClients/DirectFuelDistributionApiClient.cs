/*
 * Exposes the fuel-distribution client interface by forwarding every call, in process, to one of
 * two application services. Tanker, option, trip, delivery, adjustment and tolerance calls go to
 * the fuel-distribution service, and most report and dashboard calls go to the report service.
 * Calls that return a sequence await the service and copy the result into a List, so callers get a
 * materialized collection rather than a lazily evaluated one. Calls that return a single value or
 * nothing hand back the service's task unchanged. The class keeps no state beyond the two injected
 * services and adds no validation, caching or ordering of its own.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of the fuel-distribution API surface.
/// Calls the application services directly and materializes sequence results as lists.
/// </summary>
public class DirectFuelDistributionApiClient : IFuelDistributionApiClient
{
    /// <summary>
    /// Serves tankers, options, trips, deliveries, adjustments, the tolerance setting, station
    /// context and last purchase rate. It is set once in the constructor.
    /// </summary>
    private readonly IFuelDistributionService _service;
    /// <summary>
    /// Serves the dashboard, the report lines and the alerts.
    /// </summary>
    private readonly IFuelDistributionReportService _reports;
    public DirectFuelDistributionApiClient(
        IFuelDistributionService service,
        IFuelDistributionReportService reports)
    {
        // Stored without a null check, so a null service only surfaces as a NullReferenceException
        // on the first call that uses it.
        _service = service;
        _reports = reports;
    }

    // -- Tankers --
    public async Task<List<TankerDto>> GetTankersAsync(bool includeInactive = false, CancellationToken ct = default) =>
        (await _service.GetTankersAsync(includeInactive, ct)).ToList();
    /// <summary>
    /// A non-async pass-through that returns the service's task directly, which avoids an extra
    /// state machine. An exception the service throws before producing its task escapes this call
    /// synchronously instead of arriving inside the returned task. The other single-result methods
    /// follow the same pattern.
    /// </summary>
    public Task<TankerDto> GetTankerAsync(int id, CancellationToken ct = default) => _service.GetTankerAsync(id, ct);
    public Task<int> CreateTankerAsync(UpsertTankerDto dto, CancellationToken ct = default) => _service.CreateTankerAsync(dto, ct);
    public Task UpdateTankerAsync(int id, UpsertTankerDto dto, CancellationToken ct = default) => _service.UpdateTankerAsync(id, dto, ct);
    public Task SetTankerMaintenanceAsync(int id, bool underMaintenance, CancellationToken ct = default) =>
        _service.SetTankerMaintenanceAsync(id, underMaintenance, ct);

    // -- Options --
    public async Task<List<FuelDriverOptionDto>> GetDriversAsync(CancellationToken ct = default) =>
        (await _service.GetDriversAsync(ct)).ToList();
    /// <summary>
    /// Like the other list methods, this awaits without ConfigureAwait(false), so ToList runs on
    /// the caller's captured context. There it enumerates the sequence once, and any deferred work
    /// happens at that point. A null result would make ToList throw ArgumentNullException.
    /// </summary>
    public async Task<List<FuelProductOptionDto>> GetFuelProductsAsync(CancellationToken ct = default) =>
        (await _service.GetFuelProductsAsync(ct)).ToList();
    public async Task<List<FuelPartyOptionDto>> GetDepotsAsync(CancellationToken ct = default) =>
        (await _service.GetDepotsAsync(ct)).ToList();
    public async Task<List<FuelPartyOptionDto>> GetStationsAsync(CancellationToken ct = default) =>
        (await _service.GetStationsAsync(ct)).ToList();
    public async Task<List<FuelWarehouseOptionDto>> GetStorageWarehousesAsync(CancellationToken ct = default) =>
        (await _service.GetStorageWarehousesAsync(ct)).ToList();
    /// <summary>
    /// The acting user's id is forwarded as given, and the service's int result is returned without
    /// interpretation.
    /// </summary>
    public Task<int> EnsureStandardFuelProductsAsync(int createdByUserId, CancellationToken ct = default) =>
        _service.EnsureStandardFuelProductsAsync(createdByUserId, ct);

    // -- Trips --
    public Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default) => _service.LoadTankerAsync(dto, ct);
    /// <summary>
    /// The same filter type is shared by trips, deliveries, adjustments and every report. It is
    /// forwarded as is, so this class neither checks nor defaults it, including when it is null.
    /// </summary>
    public async Task<List<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _service.GetTripsAsync(filter, ct)).ToList();
    public async Task<List<FuelTripListItemDto>> GetActiveTripsAsync(CancellationToken ct = default) =>
        (await _service.GetActiveTripsAsync(ct)).ToList();
    public Task<FuelTripDetailDto> GetTripAsync(int id, CancellationToken ct = default) => _service.GetTripAsync(id, ct);
    /// <summary>
    /// Dispatch and complete take only the trip id. Each returns the trip detail from the service,
    /// so a caller can refresh its view without a separate GetTripAsync call.
    /// </summary>
    public Task<FuelTripDetailDto> DispatchTripAsync(int id, CancellationToken ct = default) => _service.DispatchTripAsync(id, ct);
    public Task<FuelTripDetailDto> CompleteTripAsync(int id, CancellationToken ct = default) => _service.CompleteTripAsync(id, ct);
    /// <summary>
    /// The user id and reason go straight through, and an empty reason is not rejected at this
    /// layer.
    /// </summary>
    public Task<FuelTripDetailDto> CancelTripAsync(int id, int userId, string reason, CancellationToken ct = default) =>
        _service.CancelTripAsync(id, userId, reason, ct);

    // -- Deliveries --
    public Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default) => _service.CreateDeliveryAsync(dto, ct);
    /// <summary>
    /// Confirmation carries a shift session id in addition to the user id. Both are passed in the
    /// service's parameter order.
    /// </summary>
    public Task<FuelDeliveryDto> ConfirmDeliveryAsync(int deliveryId, int shiftSessionId, int userId, CancellationToken ct = default) =>
        _service.ConfirmDeliveryAsync(deliveryId, shiftSessionId, userId, ct);
    public Task<FuelDeliveryDto> CancelDeliveryAsync(int deliveryId, int userId, string reason, CancellationToken ct = default) =>
        _service.CancelDeliveryAsync(deliveryId, userId, reason, ct);
    /// <summary>
    /// Cancel and reverse take identical arguments but are distinct service calls, and this class
    /// does not choose between them.
    /// </summary>
    public Task<FuelDeliveryDto> ReverseDeliveryAsync(int deliveryId, int userId, string reason, CancellationToken ct = default) =>
        _service.ReverseDeliveryAsync(deliveryId, userId, reason, ct);
    public async Task<List<FuelDeliveryDto>> GetDeliveriesAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _service.GetDeliveriesAsync(filter, ct)).ToList();

    // -- Adjustments --
    public Task<FuelAdjustmentDto> RecordAdjustmentAsync(RecordFuelAdjustmentDto dto, CancellationToken ct = default) => _service.RecordAdjustmentAsync(dto, ct);
    /// <summary>
    /// Approval and rejection both forward the reviewing user's id and a free-text note unchanged.
    /// </summary>
    public Task<FuelAdjustmentDto> ApproveAdjustmentAsync(int adjustmentId, int userId, string note, CancellationToken ct = default) =>
        _service.ApproveAdjustmentAsync(adjustmentId, userId, note, ct);
    public Task<FuelAdjustmentDto> RejectAdjustmentAsync(int adjustmentId, int userId, string note, CancellationToken ct = default) =>
        _service.RejectAdjustmentAsync(adjustmentId, userId, note, ct);
    /// <summary>
    /// pendingOnly travels beside the filter rather than inside it and reaches the service
    /// untouched.
    /// </summary>
    public async Task<List<FuelAdjustmentDto>> GetAdjustmentsAsync(FuelReportFilterDto filter, bool pendingOnly, CancellationToken ct = default) =>
        (await _service.GetAdjustmentsAsync(filter, pendingOnly, ct)).ToList();

    /// <summary>
    /// The tolerance is a plain decimal percentage with no range check here. A value such as 2.5 or
    /// a negative number reaches the service exactly as given.
    /// </summary>
    public Task<decimal> GetTolerancePctAsync(CancellationToken ct = default) => _service.GetTolerancePctAsync(ct);
    public Task SetTolerancePctAsync(decimal pct, CancellationToken ct = default) => _service.SetTolerancePctAsync(pct, ct);

    // -- Reports & Dashboard --
    public Task<FuelDashboardDto> GetDashboardAsync(FuelReportFilterDto filter, CancellationToken ct = default) => _reports.GetDashboardAsync(filter, ct);
    /// <summary>
    /// Report lines come from the report service and are copied into lists in the same way as the
    /// other sequence calls.
    /// </summary>
    public async Task<List<FuelTankerReportLineDto>> GetTankerReportAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetTankerReportAsync(filter, ct)).ToList();
    public async Task<List<FuelLoadingReportLineDto>> GetLoadingReportAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetLoadingReportAsync(filter, ct)).ToList();
    public async Task<List<FuelPartySummaryLineDto>> GetCustomerSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetCustomerSummaryAsync(filter, ct)).ToList();
    public async Task<List<FuelPartySummaryLineDto>> GetSupplierSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetSupplierSummaryAsync(filter, ct)).ToList();
    public async Task<List<FuelReconciliationLineDto>> GetReconciliationAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetReconciliationAsync(filter, ct)).ToList();
    public async Task<List<FuelTripProfitLineDto>> GetTripProfitabilityAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetTripProfitabilityAsync(filter, ct)).ToList();
    public async Task<List<FuelDriverPerformanceLineDto>> GetDriverPerformanceAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetDriverPerformanceAsync(filter, ct)).ToList();
    public async Task<List<FuelProductSummaryLineDto>> GetProductSummaryAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetProductSummaryAsync(filter, ct)).ToList();
    public async Task<List<FuelDailyMovementLineDto>> GetDailyMovementAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetDailyMovementAsync(filter, ct)).ToList();
    public async Task<List<FuelStationBalanceLineDto>> GetStationBalancesAsync(FuelReportFilterDto filter, CancellationToken ct = default) =>
        (await _reports.GetStationBalancesAsync(filter, ct)).ToList();
    /// <summary>
    /// Unlike the other report calls, alerts take no filter.
    /// </summary>
    public async Task<List<FuelAlertDto>> GetAlertsAsync(CancellationToken ct = default) =>
        (await _reports.GetAlertsAsync(ct)).ToList();
    /// <summary>
    /// Although this sits with the reports, station context is served by the fuel-distribution
    /// service, not the report service.
    /// </summary>
    public Task<FuelStationContextDto> GetStationContextAsync(int customerId, int productId, CancellationToken ct = default) =>
        _service.GetStationContextAsync(customerId, productId, ct);
    /// <summary>
    /// The rate is nullable, so a caller must treat a missing rate separately rather than read it
    /// as zero.
    /// </summary>
    public Task<decimal?> GetLastPurchaseRateAsync(int supplierId, int productId, CancellationToken ct = default) =>
        _service.GetLastPurchaseRateAsync(supplierId, productId, ct);
}
