namespace RetailPOS.Application.DTOs;

/// <summary>One row of the in-transit fuel reconciliation report (per trip).</summary>
public record FuelReconciliationLineDto(
    string TripNo,
    string TankerName,
    string ProductName,
    decimal LoadedLiters,
    decimal DeliveredLiters,
    decimal ShortageLiters,
    decimal ExcessLiters,
    decimal ReturnedLiters,
    decimal TransferredLiters,
    decimal RemainingLiters,
    decimal TankerStockLiters,
    decimal UnreconciledLiters,
    string TripStatus);
