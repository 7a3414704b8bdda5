/*
 * Immutable record shapes for creating a prescription with its line inputs and for reporting each
 * line's quantity, dispensed quantity and invoice details.
 */
namespace RetailPOS.Application.DTOs;

public record CreateRxDto(
    string RequestKey,
    int PatientId,
    int? DoctorId,
    int? VisitId,
    string? Diagnosis,
    string? Advice,
    DateTime? FollowUpDate,
    IReadOnlyList<RxLineInputDto> Lines);

/// <summary>
/// ProductId, SalesInvoiceId, InvoiceNo and SalePrice are all nullable, so a line can carry only a
/// medicine name and no invoice.
/// </summary>
public record RxLineDto(
    int Id,
    int? ProductId,
    string MedicineName,
    string Dosage,
    string Frequency,
    int? DurationDays,
    string? Instructions,
    decimal Quantity,
    decimal QuantityDispensed,
    int? SalesInvoiceId,
    string? InvoiceNo,
    decimal? SalePrice);
