using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Purchase return posting.
/// </summary>
public interface IPurchaseReturnService
{
    /// <summary>
    /// Looks up the original purchase invoice a return is being taken against, by invoice number.
    /// </summary>
    Task<OriginalPurchaseInvoiceLookupDto> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default);

    /// <summary>
    /// Looks up the original purchase invoice by a scanned/typed invoice barcode.
    /// </summary>
    Task<OriginalPurchaseInvoiceLookupDto> LookupByBarcodeAsync(string barcode, CancellationToken ct = default);

    /// <summary>
    /// Purchase invoices in a date range matching search text, for picking the invoice to return
    /// against.
    /// </summary>
    Task<IReadOnlyList<ReturnablePurchaseInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate, string searchText, CancellationToken ct = default);

    /// <summary>Returns already made against one specific purchase invoice.</summary>
    Task<IReadOnlyList<PurchaseReturnSummaryDto>> GetReturnsForInvoiceAsync(int purchaseInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Full view of one return voucher for display only (view-only dialog —
    /// distinct from <see cref="GetReturnsForInvoiceAsync"/>'s lighter summary list).
    /// </summary>
    Task<PurchaseReturnDocumentDto> GetReturnDocumentAsync(int purchaseReturnId, CancellationToken ct = default);

    /// <summary>
    /// Posts a purchase return.
    /// </summary>
    Task<PurchaseReturnResultDto> CreateReturnAsync(CreatePurchaseReturnDto dto, int processedByUserId, CancellationToken ct = default);

    /// <summary>Next return voucher number.</summary>
    Task<string> GenerateNextReturnNoAsync(CancellationToken ct = default);
}
