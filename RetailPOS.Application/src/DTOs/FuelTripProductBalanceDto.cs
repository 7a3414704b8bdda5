namespace RetailPOS.Application.DTOs;

/// <summary>
/// Per-product fuel balance math for an on-trip tanker, derived from the
/// MovementType chain (Load/Delivery/Shortage/Excess/Return/Transfer):
///   Remaining = Loaded − Delivered − Shortage + Excess − Returned − Transferred
///   Available = Remaining − Reserved (live DispenserReadings of OPEN shifts)
/// </summary>
public record FuelTripProductBalanceDto(
    int ProductId,
    string ProductName,
    decimal LoadedLiters,
    decimal DeliveredLiters,
    decimal ReservedLiters,
    decimal ShortageLiters,
    decimal ExcessLiters,
    decimal ReturnedLiters,
    decimal TransferredLiters,
    decimal RemainingLiters,
    decimal AvailableLiters,
    decimal PurchaseRate);   // CostPerLiter from first Load StockMovement (blended if multiple)
