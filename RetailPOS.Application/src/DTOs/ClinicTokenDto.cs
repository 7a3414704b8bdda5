/*
 * Holds one clinic token that links a doctor and a patient, with its status, issue and call times,
 * and waiting minutes.
 */
namespace RetailPOS.Application.DTOs;

public record ClinicTokenDto(
    int Id, int TokenNo, DateTime TokenDate,
    int DoctorId, string DoctorName,
    int PatientId, string PatientName, string? Mrn,
    string Status,
    DateTime IssuedAt, DateTime? CalledAt,
    string? Reason, int WaitingMinutes);
