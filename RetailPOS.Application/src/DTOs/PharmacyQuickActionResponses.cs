namespace RetailPOS.Application.DTOs;

/// <summary>Newly-created patient from the quick-add modal.</summary>
public record QuickPatientDto(
    string Name, string? Phone, string? NationalId, string? Allergies);

/// <summary>Newly-created doctor from the quick-add modal.</summary>
public record QuickDoctorDto(string Name, string? RegistrationNo);

/// <summary>One row in the patient medication history.</summary>
public record MedicationHistoryRowDto(
    DateTime Date,
    string InvoiceNo,
    int ProductId,
    string ProductName,
    string? GenericName,
    decimal Qty,
    string? Unit,
    decimal LineTotal,
    string? DoctorName,
    string? BatchNo);
