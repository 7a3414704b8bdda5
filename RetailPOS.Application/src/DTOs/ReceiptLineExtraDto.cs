namespace RetailPOS.Application.DTOs;

/// <summary>
/// Additional product facts stamped onto each sales-invoice line for printing.
/// </summary>
public record ReceiptLineExtraDto(
    int SalesInvoiceLineId,
    string ProductCode,
    string? Barcode,
    string? NameArabic,
    string? NameUrdu,
    string? Unit,
    decimal DiscountPct,
    decimal TaxPct,
    decimal ListPrice,
    string? Category,
    int ProductId);
