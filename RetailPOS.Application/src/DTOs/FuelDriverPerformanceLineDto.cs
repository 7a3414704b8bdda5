/*
 * Immutable per-driver totals of trips, deliveries, liters and sales; DriverEmployeeId may be
 * null.
 */
namespace RetailPOS.Application.DTOs;

public record FuelDriverPerformanceLineDto(
    int? DriverEmployeeId, string DriverName,
    int Trips, int Deliveries,
    decimal LitersLoaded, decimal LitersDelivered, decimal ShortageLiters, decimal ShortagePct, decimal SalesValue
);
