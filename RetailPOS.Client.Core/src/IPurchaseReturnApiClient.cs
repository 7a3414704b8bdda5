using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IPurchaseReturnApiClient
{
    /// <summary>Look up the original purchase invoice by exact invoice number — used by the
    /// return screen's <c>ret:</c> barcode shortcut. Returns null if no invoice matches.</summary>
    Task<OriginalPurchaseInvoiceLookupDto?> LookupByInvoiceNoAsync(string invoiceNo, CancellationToken ct = default);

    /// <summary>Look up the original purchase invoice from a <c>ret:</c> barcode. Returns null
    /// if no live (non-voided) invoice matches — an invoice whose lines failed to print
    /// (<c>PrintStatus.Failed</c>) is deliberately not matched, since its barcode was never
    /// printed and was never meant to exist as a usable return barcode.</summary>
    Task<OriginalPurchaseInvoiceLookupDto?> LookupByBarcodeAsync(string barcode, CancellationToken ct = default);

    /// <summary>Date-range + searchText listing/filter of returnable purchase invoices — the
    /// projection DataGrid on the return screen is populated from this, and the screen's
    /// search panel calls it again with the user's filter.</summary>
    Task<List<ReturnablePurchaseInvoiceDto>> SearchInvoicesAsync(DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default);

    /// <summary>Every non-voided return already raised against one purchase invoice, newest
    /// first — drives the Notes panel and the "edit an existing return" picker.</summary>
    Task<List<PurchaseReturnSummaryDto>> GetReturnsForInvoiceAsync(int purchaseInvoiceId, CancellationToken ct = default);

    /// <summary>Full original return invoice (header + lines with unit/cost labels) — the
    /// document the print and thermal-label flow run off.</summary>
    Task<PurchaseReturnDocumentDto?> GetReturnDocumentAsync(int purchaseReturnId, CancellationToken ct = default);

    /// <summary>Raise a brand-new return, or modify an existing one when
    /// <see cref="CreatePurchaseReturnDto.PurchaseReturnId"/> is set — that one endpoint backs
    /// the ordinary new return, the Edit Return button and +Qty (+Qty is just Edit Return with
    /// quantities reset to 0).</summary>
    Task<PurchaseReturnResultDto> CreateReturnAsync(CreatePurchaseReturnDto dto, CancellationToken ct = default);
}
