namespace RetailPOS.Application.DTOs;

/// <summary>A doctor prescription with its lines.</summary>
public record RxDto(
    int Id,
    string RxNo,
    DateTime RxDate,
    int PatientId,
    string PatientName,
    string? Mrn,
    int? AgeYears,
    string? Gender,
    string? Allergies,
    int? DoctorId,
    string? DoctorName,
    string? DoctorSpeciality,
    string? DoctorRegistrationNo,
    string? VisitNo,
    string? Diagnosis,
    string? Advice,
    DateTime? FollowUpDate,
    string State,
    IReadOnlyList<RxLineDto> Lines);

/// <summary>A queue row for the dispensing screen.</summary>
public record RxListItemDto(
    int Id,
    string RxNo,
    DateTime RxDate,
    int PatientId,
    string PatientName,
    string? Mrn,
    string? DoctorName,
    int LineCount,            // total medicine lines
    int DispensedLines,       // lines already dispensed
    string State);

/// <summary>Dispense what is actually handed over.</summary>
public record DispenseRxDto(
    int RxId,
    IReadOnlyList<int> LineIds,       // the prescription lines actually handed over
    int ShiftSessionId,
    int UserId,
    string PaymentMode,
    string? PaymentReference = null,
    int? MoneyAccountId = null,
    int? PanelCustomerId = null);
