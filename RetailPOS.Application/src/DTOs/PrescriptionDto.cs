/*
 * Record types carry prescription data across the application layer: a prescription result holds
 * its lines, and a dispense request pairs one prescription line id with a quantity.
 */
namespace RetailPOS.Application.DTOs;

public record PrescriptionLineResultDto(
    int Id,
    int ProductId,
    string? ProductName,
    string? Dosage,
    decimal QuantityPrescribed,
    decimal QuantityDispensed,
    int? SalesInvoiceId,
    string? InvoiceNo);

/// <summary>
/// The trailing parameters are optional, so callers may omit them; both refill counts then default
/// to zero and the other trailing fields to null.
/// </summary>
public record PrescriptionResultDto(
    int Id,
    DateTime PrescriptionDate,
    string PatientName,
    string? PatientCnic,
    string? PatientPhone,
    string DoctorName,
    string? DoctorLicenseNumber,
    string? ImagePath,
    string? Notes,
    string Status,
    List<PrescriptionLineResultDto> Lines,
    int? PatientId = null,
    int? DoctorId = null,
    int RefillsAllowed = 0,
    int RefillsUsed = 0,
    int? RefillIntervalDays = null,
    DateTime? NextRefillDue = null);

public record DispensePrescriptionLineDto(
    int PrescriptionLineId,
    decimal QuantityToDispense);
