/*
 * Input to start a pharmacist's duty, and a shift with optional end time.
 */
namespace RetailPOS.Application.DTOs;

public record StartPharmacistDutyDto(string PharmacistName, string? LicenseNumber);

public record PharmacistDutyShiftDto(
    int Id,
    string PharmacistName,
    string? LicenseNumber,
    DateTime StartedAt,
    DateTime? EndedAt);
