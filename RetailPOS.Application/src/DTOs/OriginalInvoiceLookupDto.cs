/*
 * Bundles an invoice's header fields with its lines as a read-only list of OriginalInvoiceLineDto.
 */
namespace RetailPOS.Application.DTOs;

public record OriginalInvoiceLookupDto(
    int InvoiceId,
    string InvoiceNo,
    DateTime InvoiceDate,
    int CustomerId,
    string CustomerName,
    decimal TotalAmount,
    string PaymentMode,
    IReadOnlyList<OriginalInvoiceLineDto> Lines
);
