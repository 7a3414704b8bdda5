namespace RetailPOS.Application.DTOs;

/// <summary>
/// Full visibility of a trip record: header, tanker/driver, supplier, the stock-side
/// receipt (purchase invoice), the per-fuel-type loads ("ตั๋ว"), the per-product balances,
/// the delivery records to stations, the adjustments, and what still blocks completion.
/// </summary>
public record FuelTripDetailDto(
    int Id,
    string TripNo,
    string Status,
    DateTime LoadedAt,
    DateTime? DispatchedAt,
    DateTime? CompletedAt,
    int TankerId,
    string TankerName,
    string TankerRegistrationNo,
    decimal TankerCapacityLiters,
    int? DriverEmployeeId,
    string? DriverName,
    string? AssistantName,
    int SupplierId,
    string SupplierName,
    int PurchaseInvoiceId,
    string PurchaseInvoiceNo,
    decimal PurchaseTotal,
    string? SupplierInvoiceNo,
    string? DepotOrderNo,
    string? PlannedStations,
    string? Notes,
    string? CancelReason,
    IReadOnlyList<FuelTripLoadDto> Loads,
    IReadOnlyList<FuelTripProductBalanceDto> Balances,
    IReadOnlyList<FuelDeliveryDto> Deliveries,
    IReadOnlyList<FuelAdjustmentDto> Adjustments,
    string? CompletionBlocker);
