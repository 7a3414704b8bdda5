using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Sales returns against original invoices; a return can never exceed what is still returnable on
/// each line.
/// </summary>
public interface ISalesReturnService
{
    /// <summary>
    /// Looks up an invoice to return against by its invoice number, with an active
    /// (non-voided) return's prefilled quantities. Throws
    /// <c>DomainException</c> if the invoice number isn't found.
    /// </summary>
    Task<OriginalInvoiceLookupDto> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default);

    /// <summary>
    /// Looks up an invoice to return against by scanning any barcode printed on the
    /// receipt — the printed receipt barcode (resolved through <c>ReceiptNumber</c>) or
    /// a row's own <c>InvoiceNo</c>, since either may be what the operator scans.
    /// Matching is case-insensitive and trims whitespace, so a USB scanner's
    /// trailing newline still hits. Throws <c>DomainException</c> if nothing matches.
    /// </summary>
    Task<OriginalInvoiceLookupDto> LookupByBarcodeAsync(string barcode, CancellationToken ct = default);

    /// <summary>
    /// Lists invoices in the date range that can still be returned against, optionally narrowed by
    /// text.
    /// </summary>
    Task<IReadOnlyList<ReturnableInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default);

    /// <summary>
    /// Creates, posts, and (if cash) refunds a sales return. Validates that each
    /// line's quantity doesn't exceed what's still available to return on the
    /// original invoice line, and that the PIN hash matches the current Admin/Manager.
    /// </summary>
    Task<SalesReturnResultDto> CreateReturnAsync(CreateSalesReturnDto dto, int processedByUserId, CancellationToken ct = default);

    /// <summary>
    /// Generates the next return number for today's date-based sequence, using a
    /// SERIALIZABLE transaction for concurrency safety.
    /// </summary>
    Task<string> GenerateNextReturnNoAsync(CancellationToken ct = default);
}
