namespace RetailPOS.Application.DTOs;

/// <summary>
/// Employee-entered correction for liquid-fuel stock.
/// </summary>
public record RecordFuelAdjustmentDto(
    string RequestKey, int FuelTripId, int ProductId,
    string Kind, decimal QuantityLiters, string Reason,
    decimal? ExpectedLiters = null, decimal? MeasuredLiters = null,
    string? Notes = null, int? ToWarehouseId = null,
    string RefundMode = "CreditNote", int? RequestedByUserId = null);

/// <summary>Reporting row for a tanker adjustment.</summary>
public record FuelAdjustmentDto(
    int Id, string AdjustmentNo, System.DateTime CreatedAt,
    int FuelTripId, string TripNo, string TankerName,
    int ProductId, string ProductName, string Kind, string Status,
    decimal QuantityLiters, decimal? ExpectedLiters, decimal? MeasuredLiters,
    bool WithinTolerance, string Reason, string? Notes,
    string? DecisionNote, string? FuelDeliveryNo, string? DocumentNo);
