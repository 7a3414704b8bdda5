using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Fuel Distribution — live trips, loading, delivery, adjust availability.
/// Reads sirf tanker/driver permission se filter hote
/// hain (domain: header overview, loading, delivery, adjust).
/// </summary>
public interface IFuelDistributionService
{
    /// <summary>
    /// includeInactive defaults to false, so pickers get only active tankers unless a caller asks
    /// for the rest.
    /// </summary>
    Task<IReadOnlyList<TankerDto>> GetTankersAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>
    /// Single tanker by id, the read side of the create and update calls below.
    /// </summary>
    Task<TankerDto> GetTankerAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns the new tanker's int id; UpdateTankerAsync takes the same UpsertTankerDto shape.
    /// </summary>
    Task<int> CreateTankerAsync(UpsertTankerDto dto, CancellationToken ct = default);
    Task UpdateTankerAsync(int id, UpsertTankerDto dto, CancellationToken ct = default);
    /// <summary>
    /// Maintenance is toggled by its own call rather than through UpsertTankerDto; the one bool
    /// both sets and clears it.
    /// </summary>
    Task SetTankerMaintenanceAsync(int id, bool underMaintenance, CancellationToken ct = default);

    /// <summary>
    /// These four option lists take no filter and feed the load form pickers, where depot is the
    /// supplier side and station the customer side.
    /// </summary>
    Task<IReadOnlyList<FuelDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FuelProductOptionDto>> GetFuelProductsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FuelPartyOptionDto>> GetDepotsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FuelPartyOptionDto>> GetStationsAsync(CancellationToken ct = default);

    /// Active, non-maintenance warehouses the user can store fuel into (domain
    /// 2.5). Pehle load form browser memory mein ek hi hard-coded id forward
    /// karta tha; ab yeh host tanker yard picker ke liye list deta hai aur
    /// <see cref="LoadTankerDto.TankerYardWarehouseId"/> validate hota hai yahi
    /// list return karke.
    Task<IReadOnlyList<FuelWarehouseOptionDto>> GetStorageWarehousesAsync(CancellationToken ct = default);

    /// Standard Pakistan fuel products (Petrol 95 + High Speed Diesel), housekeeping.
    Task<int> EnsureStandardFuelProductsAsync(int createdByUserId, CancellationToken ct = default);

    /// Create a planned trip, reserve stock, and optionally act as a
    /// depot-to-depot transfer (no station / saleable pool).
    Task<FuelTripDetailDto> LoadTankerAsync(LoadTankerDto dto, CancellationToken ct = default);

    /// <summary>
    /// Uses the same FuelReportFilterDto as the report service, so trip lists and reports can share
    /// one filter screen.
    /// </summary>
    Task<IReadOnlyList<FuelTripListItemDto>> GetTripsAsync(FuelReportFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Takes no filter, unlike GetTripsAsync; this is the live list the dashboard also shows.
    /// </summary>
    Task<IReadOnlyList<FuelTripListItemDto>> GetActiveTripsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the same detail DTO that the load, dispatch, complete and cancel calls return.
    /// </summary>
    Task<FuelTripDetailDto> GetTripAsync(int id, CancellationToken ct = default);

    /// Loaded → InProgress once the host hands the tanker to the driver.
    Task<FuelTripDetailDto> DispatchTripAsync(int id, CancellationToken ct = default);

    /// Mark the trip completed. Never posts stock or money — the driver
    /// still picks exactly one delivery mode per station.
    Task<FuelTripDetailDto> CompleteTripAsync(int id, CancellationToken ct = default);

    /// Cancels the trip and releases its still-reserved material.
    Task<FuelTripDetailDto> CancelTripAsync(int id, int userId, string reason, CancellationToken ct = default);

    /// Saves a Draft-only delivery (one destination). Driver can
    /// later add more Drafts before confirmation.
    Task<FuelDeliveryDto> CreateDeliveryAsync(CreateFuelDeliveryDto dto, CancellationToken ct = default);

    /// Confirms a Draft delivery: stock ledger movement + money posting in the
    /// driver's own open shift (the shift takes precedence — no separate date).
    Task<FuelDeliveryDto> ConfirmDeliveryAsync(int deliveryId, int shiftSessionId, int userId, CancellationToken ct = default);

    /// Cancels a still-pending Draft delivery (no stock/money was posted).
    Task<FuelDeliveryDto> CancelDeliveryAsync(int deliveryId, int userId, string reason, CancellationToken ct = default);

    /// Undoes a Confirmed delivery by posting the mirror-image (negative)
    /// StockLedger rows + an opposite money posting — nothing is ever deleted
    /// (enum: Reversed domain rule).
    Task<FuelDeliveryDto> ReverseDeliveryAsync(int deliveryId, int userId, string reason, CancellationToken ct = default);

    /// <summary>
    /// Same FuelReportFilterDto as trips and reports, so deliveries can be listed under the same
    /// date and party filter.
    /// </summary>
    Task<IReadOnlyList<FuelDeliveryDto>> GetDeliveriesAsync(FuelReportFilterDto filter, CancellationToken ct = default);

    /// 21 - Adjust board: request an increase/decrease adjustment.
    Task<FuelAdjustmentDto> RecordAdjustmentAsync(RecordFuelAdjustmentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Approve and Reject both take the acting userId and a note. They act on an adjustment
    /// recorded by RecordAdjustmentAsync that is still pending.
    /// </summary>
    Task<FuelAdjustmentDto> ApproveAdjustmentAsync(int adjustmentId, int userId, string note, CancellationToken ct = default);
    Task<FuelAdjustmentDto> RejectAdjustmentAsync(int adjustmentId, int userId, string note, CancellationToken ct = default);
    /// <summary>
    /// pendingOnly narrows the list to adjustments still waiting for approve or reject.
    /// </summary>
    Task<IReadOnlyList<FuelAdjustmentDto>> GetAdjustmentsAsync(FuelReportFilterDto filter, bool pendingOnly, CancellationToken ct = default);

    /// 19.2 - Tolerance threshold (AppSetting, key Fuel.ToleranceThresholdPct).
    Task<decimal> GetTolerancePctAsync(CancellationToken ct = default);
    /// <summary>
    /// Counterpart of GetTolerancePctAsync and stored under the same Fuel.ToleranceThresholdPct
    /// setting. The value is a percentage held as decimal.
    /// </summary>
    Task SetTolerancePctAsync(decimal pct, CancellationToken ct = default);

    /// Station popup context for the driver app (last 3 trips for
    /// this station+product, remaining capacity, customer balance).
    Task<FuelStationContextDto> GetStationContextAsync(int customerId, int productId, CancellationToken ct = default);

    /// Karobaari purchasing cross-link: naye load form mein product pick hote
    /// hi (supplier = depot) last Purchase aur uska rate khud autofill hota hai.
    Task<decimal?> GetLastPurchaseRateAsync(int supplierId, int productId, CancellationToken ct = default);
}
