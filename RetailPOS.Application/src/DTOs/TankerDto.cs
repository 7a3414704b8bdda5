/*
 * Immutable records describing a tanker, its crew, warehouse, compartments and current trip, with
 * one nested record per compartment.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Crew and active-trip fields are nullable, so a tanker without them carries nulls, while
/// LitersOnBoard is always a plain decimal.
/// </summary>
public record TankerDto(
    int Id,
    string Code,
    string Name,
    string? RegistrationNo,
    string? VehicleType,
    decimal CapacityLiters,
    bool AllowMixedProducts,
    string? Ownership,
    string Status,
    int? DriverEmployeeId,
    string? DriverName,
    int? AssistantEmployeeId,
    string? AssistantName,
    int WarehouseId,
    string? Notes,
    bool IsActive,
    IReadOnlyList<TankerCompartmentDto> Compartments,
    int? ActiveTripId,
    string? ActiveTripNo,
    decimal LitersOnBoard);

/// <summary>
/// Id and ProductId may be null, and ProductName defaults to null, so constructors may omit it.
/// </summary>
public record TankerCompartmentDto(
    int? Id,
    int CompartmentNo,
    decimal CapacityLiters,
    int? ProductId,
    string? ProductName = null);
