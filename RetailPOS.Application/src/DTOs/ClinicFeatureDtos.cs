/*
 * Positional records carry clinic visit details, a visit total preview and per-doctor daily share
 * figures between layers.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Record equality compares all eighteen fields by value; DoctorId is nullable, so a visit can
/// exist without a doctor.
/// </summary>
public record ClinicVisitDto(
    int Id,
    string VisitNo,
    DateTime VisitDate,
    int PatientId,
    string PatientName,
    string Mrn,
    int? DoctorId,
    string DoctorName,
    string Status,
    int SalesInvoiceId,
    string InvoiceNo,
    decimal NetTotal,
    string PaymentMode,
    string PanelName,
    decimal DoctorShareAmount,
    bool ShareSettled,
    string Complaint,
    string CancelReason);

public record ClinicVisitPreviewDto(decimal SubTotal, decimal TaxAmount, decimal NetTotal);

/// <summary>
/// Settled and unsettled amounts are stored separately, so nothing here forces them to sum to
/// ShareAmount.
/// </summary>
public record ClinicDoctorDailyRowDto(
    DateTime Date,
    int DoctorId,
    string DoctorName,
    int Visits,
    int Patients,
    decimal ServiceNet,
    decimal ShareBase,
    decimal ShareAmount,
    decimal SettledAmount,
    decimal UnsettledAmount);
