namespace RetailPOS.Application.DTOs;

/// <summary>The event's account — charges, payments and what is due
/// or refundable.</summary>
public record CateringAccountDto(
    int EventId,
    string EventNo,
    string Status,
    decimal QuotedTotal,
    IReadOnlyList<CateringChargeDto> Charges,
    IReadOnlyList<CateringPaymentDto> Payments,
    decimal Paid,
    decimal Billed,
    decimal Due,
    decimal CanRefund,
    int? InvoiceId,
    string? InvoiceNo,
    decimal? InvoiceTax,
    int? CancellationInvoiceId,
    string? CancellationInvoiceNo);
