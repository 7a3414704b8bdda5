/*
 * Immutable record carrying one prescription due for refill, with patient contact, refill counts,
 * days overdue and the last reminder time.
 */
namespace RetailPOS.Application.DTOs;

public record RefillDueDto(
    int PrescriptionId,
    string PatientName,
    string? Phone,
    string DoctorName,
    DateTime PrescriptionDate,
    DateTime? NextRefillDue,
    int RefillsAllowed,
    int RefillsUsed,
    int DaysOverdue,
    DateTime? LastReminderSentAt,
    string? Medicines
);
