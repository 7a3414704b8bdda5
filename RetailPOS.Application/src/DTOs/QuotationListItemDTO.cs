/*
 * Quotation list row that derives its open and expired flags from its own fields.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>Compact row for quotation lists.</summary>
public record QuotationListItemDto(
    int Id,
    string QuotationNo,
    DateTime QuotationDate,
    DateTime? ValidUntil,
    string CustomerName,
    int ItemCount,
    decimal NetTotal,
    string Status,
    string? SalesInvoiceNo)
{
    public bool IsOpen => Status == "Open";
    /// <summary>
    /// Compares dates only, so a quotation valid until today is not expired; a null ValidUntil
    /// never expires.
    /// </summary>
    public bool IsExpired => IsOpen && ValidUntil.HasValue && ValidUntil.Value.Date < DateTime.Today;
}
