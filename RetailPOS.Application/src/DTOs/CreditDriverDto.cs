/*
 * Records that carry credit driver data, both out to callers and in for creation.
 */
namespace RetailPOS.Application.DTOs;

public record CreditDriverDto(int Id, int CustomerId, string CustomerName,
    int? CreditVehicleId, string? VehiclePlateNumber,
    string Name, string? CnicOrLicenseNo, string? Phone, bool IsActive);

/// <summary>
/// Takes only the customer and vehicle ids, without the customer name or plate number.
/// </summary>
public record CreateCreditDriverDto(int CustomerId, int? CreditVehicleId,
    string Name, string? CnicOrLicenseNo, string? Phone, bool IsActive);
