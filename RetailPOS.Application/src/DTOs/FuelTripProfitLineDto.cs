using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// One row of the fuel trip profit report: per-trip claimed-cost vs
/// sales-revenue vs gross margin, plus shortage-claim recovery.
/// </summary>
public record FuelTripProfitLineDto(
    int TripId,
    string TripNo,
    DateTime LoadedAt,
    string TankerName,
    string DriverName,
    string Status,
    decimal LoadedLiters,
    decimal DeliveredLiters,
    decimal ShortageLiters,
    decimal PurchaseCost,
    decimal SalesRevenue,
    decimal CostOfDelivered,
    decimal ShortageCost,
    decimal GrossMargin,
    decimal MarginPerLiter);
