/*
 * Bundles vehicle, payment and next-service fields in one record; OilUsed defaults to null when
 * omitted.
 */
namespace RetailPOS.Application.DTOs;

public record OilChangeDto(
    string VehicleNo,
    string Phone,
    decimal KmNow,
    decimal? NextKm,
    DateTime? NextDate,
    decimal Charge,
    string PaymentMode,
    int UserId,
    string? OilUsed = null);
