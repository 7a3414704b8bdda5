using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Petroleum distribution: tankers, trips, deliveries, stock adjustments with
/// an approval workflow, and loading tolerance settings.
/// </summary>
public interface IFuelDistributionService
{
    // ── Tankers ──
    Task<IReadOnlyList<TankerDto>> GetTankersAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Fetches by id, whether the tanker is active or not.
    /// </summary>
    Task<TankerDto> GetTankerAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns the new tanker id; the same upsert DTO is used for update.
    /// </summary>
    Task<int> CreateTankerAsync(UpsertTankerDto dto, CancellationToken ct = default);
    /// <summary>
    /// Edits the master data; the maintenance flag is set separately.
    /// </summary>
    Task UpdateTankerAsync(int id, UpsertTankerDto dto, CancellationToken ct = default);
    /// <summary>
    /// Sets or clears the maintenance flag explicitly, so it is not a toggle.
    /// </summary>
    Task SetTankerMaintenanceAsync(int id, bool underMaintenance, CancellationToken ct = default);

    // ── Lookups ──
    Task<IReadOnlyList<FuelDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);
    /// <summary>
    /// Products offered for loading; EnsureStandardFuelProductsAsync can seed the standard set.
    /// </summary>
    Task<IReadOnlyList<FuelProductOptionDto>> GetFuelProductsAsync(CancellationToken ct = default);
    /// <summary>
    /// Depots and stations share one option type.
    /// </summary>
    Task<IReadOnlyList<FuelPartyOptionDto>> GetDepotsAsync(CancellationToken ct = default);
    /// <summary>
    /// Stations are the delivery-side parties, as opposed to the depot list.
    /// </summary>
    Task<IReadOnlyList<FuelPartyOptionDto>> GetStationsAsync(CancellationToken ct = default);
    /// <summary>
    /// Warehouse options for where stock is held.
    /// </summary>
    Task<IReadOnlyList<FuelWarehouseOptionDto>> GetStorageWarehousesAsync(CancellationToken ct = default);

    /// <summary>Ensures the standard fuel products exist. Returns the number created.</summary>
    Task<int> EnsureStandardFuelProductsAsync(int createdByUserId, CancellationToken ct = default);

    // ── Trips ──
    /// <summary>Loads a tanker, creating its trip.</summary>
    Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default);
    /// <summary>
    /// Trips chosen by the shared report filter, including ones already finished.
    /// </summary>
    Task<IReadOnlyList<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Needs no filter; the set of active trips is decided by the service.
    /// </summary>
    Task<IReadOnlyList<FuelTripListItemDto>> GetActiveTripsAsync(CancellationToken ct = default);
    /// <summary>
    /// Full detail for a single trip, the same shape that the load, dispatch and complete calls
    /// return.
    /// </summary>
    Task<FuelTripDetailDto> GetTripAsync(int id, CancellationToken ct = default);
    /// <summary>Dispatches a loaded trip.</summary>
    Task<FuelTripDetailDto> DispatchTripAsync(int id, CancellationToken ct = default);
    /// <summary>Completes a trip.</summary>
    Task<FuelTripDetailDto> CompleteTripAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The user id and reason record who cancelled the trip and why.
    /// </summary>
    Task<FuelTripDetailDto> CancelTripAsync(int id, int userId, string reason, CancellationToken ct = default);

    // ── Deliveries ──
    /// <summary>Records a delivery of a quantity to one customer inside a trip.</summary>
    Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default);

    /// <summary>Confirms a delivery within a shift session.</summary>
    Task<FuelDeliveryDto> ConfirmDeliveryAsync(int deliveryId, int shiftSessionId, int userId, CancellationToken ct = default);
    /// <summary>Cancels a delivery.</summary>
    Task<FuelDeliveryDto> CancelDeliveryAsync(int deliveryId, int userId, string reason, CancellationToken ct = default);

    /// <summary>Reverses a confirmed delivery.</summary>
    Task<FuelDeliveryDto> ReverseDeliveryAsync(int deliveryId, int userId, string? reason, CancellationToken ct = default);

    /// <summary>Filtered delivery list.</summary>
    Task<IReadOnlyList<FuelDeliveryDto>> GetDeliveriesAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    // ── Adjustments & approval ──
    /// <summary>Creates a stock adjustment (positive = increase, negative = decrease).</summary>
    Task<FuelAdjustmentDto> RecordAdjustmentAsync(RecordFuelAdjustmentDto dto, CancellationToken ct = default);
    /// <summary>
    /// The approver id and an optional note are kept with the decision.
    /// </summary>
    Task<FuelAdjustmentDto> ApproveAdjustmentAsync(int adjustmentId, int userId, string? note, CancellationToken ct = default);
    /// <summary>
    /// Mirrors approval; the note may be null.
    /// </summary>
    Task<FuelAdjustmentDto> RejectAdjustmentAsync(int adjustmentId, int userId, string? note, CancellationToken ct = default);
    /// <summary>
    /// pendingOnly narrows the result to adjustments still awaiting a decision.
    /// </summary>
    Task<IReadOnlyList<FuelAdjustmentDto>> GetAdjustmentsAsync(FuelReportFilterDto filter, bool pendingOnly, CancellationToken ct = default);

    // ── Tolerance settings ──
    Task<decimal> GetTolerancePctAsync(CancellationToken ct = default);
    /// <summary>
    /// A percentage value that pairs with GetTolerancePctAsync.
    /// </summary>
    Task SetTolerancePctAsync(decimal pct, CancellationToken ct = default);

    // ── Station context ──
    /// <summary>What the delivery screen shows when a station/customer and product are selected.</summary>
    Task<FuelStationContextDto> GetStationContextAsync(int customerId, int productId, CancellationToken ct = default);
    /// <summary>Last purchase rate from a supplier for a product (null when unknown).</summary>
    Task<decimal?> GetLastPurchaseRateAsync(int supplierId, int productId, CancellationToken ct = default);
}
