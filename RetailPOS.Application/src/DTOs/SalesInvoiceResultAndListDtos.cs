/*
 * Immutable records that carry sales invoice data: a full invoice with its lines, void details and
 * optional payment parts, a short row for invoice lists, and a held order summary.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Void, payment-part and bill-name fields default to null, so callers may leave them out for
/// invoices without them.
/// </summary>
public record SalesInvoiceResultDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    int CustomerId,
    string? CustomerName,
    decimal SubTotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal RoundingAmount,
    decimal NetTotal,
    string Status,
    string PaymentMode,
    decimal AmountPaid,
    decimal ChangeGiven,
    IReadOnlyList<SalesInvoiceLineResultDto> Lines,
    string? FbrInvoiceNumber = null,
    string? VoidReason = null,
    string? VoidedByUserName = null,
    DateTime? VoidedAt = null,
    IReadOnlyList<PaymentPartDto>? PaymentParts = null,
    string? CustomerNameOnBill = null);

public record SalesInvoiceListItemDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string? CustomerName,
    decimal NetTotal,
    string PaymentMode,
    string Status);

/// <summary>
/// Includes a line count and held time in place of invoice lines.
/// </summary>
public record HeldOrderSummaryDto(
    int Id,
    string InvoiceNo,
    DateTime HeldAt,
    string? CustomerName,
    int ItemCount,
    decimal NetTotal,
    string? SalesPersonName);
