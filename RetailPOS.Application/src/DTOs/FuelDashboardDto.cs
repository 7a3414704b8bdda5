/*
 * Immutable records carrying fuel dashboard figures: tanker and trip counts, liter totals, money
 * amounts, and remaining quantities listed per tanker and per product.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Record equality compares every field by value, but the two lists compare by reference, not
/// contents.
/// </summary>
public record FuelDashboardDto(
    int TotalTankers,
    int AvailableTankers,
    int LoadedTankers,
    int InTransitTankers,
    int AwaitingDeliveryTankers,
    int MaintenanceTankers,
    int ActiveTrips,
    int CompletedTrips,
    int PendingDeliveryConfirmations,
    int PendingAdjustments,
    decimal LitersLoaded,
    decimal LitersDelivered,
    decimal LitersInTransit,
    decimal LitersShortage,
    decimal LitersExcess,
    decimal LitersReturned,
    decimal LitersTransferred,
    decimal PurchaseValue,
    decimal SalesValue,
    decimal SalesReceivedAtDelivery,
    decimal CostOfDelivered,
    decimal GrossProfit,
    decimal CustomerOutstanding,
    decimal SupplierOutstanding,
    decimal CustomerPaymentsReceived,
    decimal SupplierPaymentsMade,
    IReadOnlyList<FuelNamedQuantityDto> RemainingByTanker,
    IReadOnlyList<FuelNamedQuantityDto> RemainingByProduct);

/// <summary>
/// Amount defaults to 0, so a caller can pass only a name and liters.
/// </summary>
public record FuelNamedQuantityDto(string Name, decimal Liters, decimal Amount = 0);
