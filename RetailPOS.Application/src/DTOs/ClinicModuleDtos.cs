/*
 * Declares immutable record types that carry clinic data: doctor details with consultation fee and
 * share percentage for saving, and patient details including panel membership and a family-head
 * patient link.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// IsActive defaults to true, so callers that omit it save an active doctor.
/// </summary>
public record UpsertClinicDoctorDto(
    int Id,
    string Code,
    string Name,
    string? Speciality,
    string? RegistrationNo,
    string? Phone,
    decimal ConsultationFee,
    decimal SharePct,
    bool IsActive = true);

public record ClinicPatientDto(
    int Id,
    string Mrn,
    string Name,
    DateTime? DateOfBirth,
    int? AgeYears,
    string? Gender,
    string? Phone,
    string? NationalId,
    string? Address,
    string? Allergies,
    string? Notes,
    int? PanelCustomerId,
    string? PanelName,
    string? PanelMemberNo,
    int? FamilyHeadPatientId,
    bool IsActive,
    int? CurrentAgeYears);
