/*
 * Positional records carry delivery vehicles and their assignment to catering events; the
 * assignment record with names and driver fields sits beside a lighter save record that holds only
 * ids.
 */
using System;

namespace RetailPOS.Application.DTOs
{
    // === DELIVERY VEHICLES ===
    public record CateringVehicleDto(int Id, string Name, string? RegistrationNo, bool IsOwn, string? DriverName, string? DriverPhone, bool IsActive);
    /// <summary>
    /// IsActive defaults to true when the argument is omitted.
    /// </summary>
    public record UpsertCateringVehicleDto(int Id, string Name, string? RegistrationNo, bool IsOwn, string? DriverName, string? DriverPhone, bool IsActive = true);
    public record CateringEventVehicleDto(int Id, int VehicleId, string VehicleName, string? RegistrationNo, string? DriverName, string? DriverPhone, string? Purpose, DateTime? DepartAt, decimal TripCost, string? Notes);
    /// <summary>
    /// Links an event and a vehicle by Id only, without the name and driver fields shown above.
    /// </summary>
    public record SaveCateringEventVehicleDto(int Id, int EventId, int VehicleId, string? Purpose, DateTime? DepartAt, decimal TripCost, string? Notes);
}
