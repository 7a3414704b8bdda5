/*
 * Immutable record holding a doctor's details, fee and active status.
 */
namespace RetailPOS.Application.DTOs;

public record ClinicDoctorDto(int Id, string Code, string Name, string? Speciality, string? RegistrationNo,
    string? Phone, decimal ConsultationFee, decimal SharePct, bool IsActive);
