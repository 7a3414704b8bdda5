using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase return lookup, search, posting and numbering.
/// </summary>
public interface IPurchaseReturnService
{
    /// <summary>
    /// Invoice-number lookup returns the same DTO as the barcode lookup, so both entry modes feed
    /// one display path.
    /// </summary>
    Task<OriginalPurchaseInvoiceLookupDto> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default);

    /// <summary>
    /// Barcode Mode: find the one eligible Posted invoice containing this
    /// barcode, or a reason no return is allowed (none / more than one /
    /// found-but-blocked). Same lookup shape as
    /// OriginalSalesInvoiceLookupDto. Does not modify anything.
    /// </summary>
    Task<OriginalPurchaseInvoiceLookupDto> LookupByBarcodeAsync(string barcode, CancellationToken ct = default);

    /// <summary>
    /// Normal Mode search pane: invoice dates, invoice no, supplier details.
    /// Filters on date range + invoice-no/supplier/mobile-prefix matching
    /// via <see cref="RetailPOS.Application.Helpers.SearchHelper"/>.
    /// </summary>
    Task<IReadOnlyList<ReturnablePurchaseInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate, string searchText, CancellationToken ct = default);
    /// <summary>
    /// Lists earlier returns against one invoice, so already-returned quantities can be shown
    /// before a new return is posted.
    /// </summary>
    Task<IReadOnlyList<PurchaseReturnSummaryDto>> GetReturnsForInvoiceAsync(int purchaseInvoiceId, CancellationToken ct = default);
    /// <summary>
    /// Reloads a posted return by its own id for display or reprint.
    /// </summary>
    Task<PurchaseReturnDocumentDto> GetReturnDocumentAsync(int purchaseReturnId, CancellationToken ct = default);

    /// <summary>
    /// Posts a Purchase Return atomically. Every line is re-computed and
    /// re-validated server-side against the original invoice's own lines
    /// before anything is written — the posted request
    /// is never trusted. returnedUnitCost is ALWAYS read from
    /// PurchaseInvoiceLine; netAmount/taxAmount/lineTotal are always
    /// computed here, never taken from the request.
    /// </summary>
    Task<PurchaseReturnResultDto> CreateReturnAsync(CreatePurchaseReturnDto dto, int processedByUserId, CancellationToken ct = default);

    /// <summary>Peek only — consumes no number (Pure Invoice Numbering doctrine).</summary>
    Task<string> GenerateNextReturnNoAsync(CancellationToken ct = default);
}
