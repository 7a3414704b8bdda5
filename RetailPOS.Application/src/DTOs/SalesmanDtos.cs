/*
 * Positional records carrying delivery-completion, route, outlet and order-booker data, with
 * value-based equality from the record type and no validation of their own.
 */
namespace RetailPOS.Application.DTOs;

public record CompleteDeliveryDto(
    int DeliveryId,
    decimal AmountCollected,
    string PaymentMode,
    string? Notes
);

public record RouteDto(
    int Id,
    string Code,
    string Name,
    string VisitDays,
    bool IsActive,
    int OutletCount
);

public record UpsertRouteDto(
    string Code,
    string Name,
    string VisitDays,
    bool IsActive
);

/// <summary>
/// RouteId, RouteName, Latitude and Longitude are nullable, so an outlet can be represented without
/// a route or coordinates.
/// </summary>
public record OutletDto(
    int Id,
    string Code,
    string Name,
    string Address,
    string Phone,
    decimal CreditLimit,
    decimal CurrentBalance,
    string OutletChannel,
    int? RouteId,
    string? RouteName,
    double? Latitude,
    double? Longitude
);

public record OrderBookerDto(
    int Id,
    string Code,
    string FullName,
    int? AssignedRouteId,
    string? AssignedRouteName
);
