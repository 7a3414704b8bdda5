/*
 * Immutable record carrying a tanker's editable fields, including its capacity in liters and its
 * compartment list.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Driver and assistant ids are nullable, so either one can be left unassigned.
/// </summary>
public record UpsertTankerDto(
    string            Code,
    string            Name,
    string?           RegistrationNo,
    string            VehicleType,
    decimal           CapacityLiters,
    bool              AllowMixedProducts,
    string?           Ownership,
    int?              DriverEmployeeId,
    int?              AssistantEmployeeId,
    string?           Notes,
    bool              IsActive,
    IReadOnlyList<TankerCompartmentDto> Compartments);
