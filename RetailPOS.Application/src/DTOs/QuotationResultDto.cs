namespace RetailPOS.Application.DTOs;

/// <summary>Full quotation with lines.</summary>
public record QuotationResultDto(
    int Id,
    string QuotationNo,
    DateTime QuotationDate,
    DateTime? ValidUntil,
    int CustomerId,
    string CustomerName,
    int WarehouseId,
    string? Notes,
    decimal SubTotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal NetTotal,
    bool PricesIncludeVat,
    bool? IsB2B,
    string Status,
    int? SalesInvoiceId,
    string? SalesInvoiceNo,
    IReadOnlyList<QuotationLineResultDto> Lines);
