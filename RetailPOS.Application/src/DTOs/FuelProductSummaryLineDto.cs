/*
 * Immutable per-product record of bought and delivered liters, values, average rates, per-liter
 * margin and shortage.
 */
namespace RetailPOS.Application.DTOs;

public record FuelProductSummaryLineDto(
    int ProductId, string ProductName,
    decimal LitersLoaded, decimal PurchaseValue, decimal AverageBuyRate,
    decimal LitersDelivered, decimal SalesRevenue, decimal AverageSellRate, decimal MarginPerLiter,
    decimal ShortageLiters
);
