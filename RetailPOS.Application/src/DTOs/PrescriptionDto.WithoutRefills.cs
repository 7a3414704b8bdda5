/*
 * Immutable records carry prescriptions in two shapes: creation input with product ids, dosage and
 * prescribed quantity, and results adding ids, product names, dispensed quantity, invoice links
 * and a status string.
 */
namespace RetailPOS.Application.DTOs;

public record PrescriptionLineInputDto(int ProductId, string Dosage, decimal QuantityPrescribed);

/// <summary>
/// Lines is a List, so record equality compares the list reference, not its items.
/// </summary>
public record CreatePrescriptionDto(
    DateTime    PrescriptionDate,
    string      PatientName,
    string?     PatientCnic,
    string?     PatientPhone,
    string      DoctorName,
    string?     DoctorLicenseNumber,
    string?     ImagePath,
    string?     Notes,
    List<PrescriptionLineInputDto> Lines);

/// <summary>
/// SalesInvoiceId and InvoiceNo are nullable, so a line may have no invoice attached.
/// </summary>
public record PrescriptionLineResultDto(
    int     Id,
    int     ProductId,
    string  ProductName,
    string  Dosage,
    decimal QuantityPrescribed,
    decimal QuantityDispensed,
    int?    SalesInvoiceId,
    string? InvoiceNo);

public record PrescriptionResultDto(
    int    Id,
    DateTime PrescriptionDate,
    string PatientName,
    string? PatientCnic,
    string? PatientPhone,
    string DoctorName,
    string? DoctorLicenseNumber,
    string? ImagePath,
    string? Notes,
    string Status,
    List<PrescriptionLineResultDto> Lines);
