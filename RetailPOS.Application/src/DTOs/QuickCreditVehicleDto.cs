/*
 * Pairs a plate number with an optional customer id or new-customer details.
 */
namespace RetailPOS.Application.DTOs;

public record QuickCreditVehicleDto(
    int? CustomerId,
    string? NewCustomerName,
    string? Phone,
    string PlateNumber);
