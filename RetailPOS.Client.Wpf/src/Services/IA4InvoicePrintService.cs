using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Opens or prints A4 documents by saved record id; every call accepts cancellation.
/// </summary>
public interface IA4InvoicePrintService
{
    /// <summary>
    /// Show previews the document on screen, while Print sends it straight to the printer.
    /// </summary>
    Task ShowSalesInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);
    Task PrintSalesInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    // Purchase
    Task ShowPurchaseInvoiceAsync(int purchaseInvoiceId, CancellationToken ct = default);
    /// <summary>
    /// The goods received note is keyed by the purchase invoice id, not a separate note id.
    /// </summary>
    Task ShowGoodsReceivedNoteAsync(int purchaseInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Build the InvoiceDocument for a saved sales invoice without
    /// rendering or printing. Settings → Printers uses this to feed
    /// the in-app PDF preview, which expects a built document so the
    /// user sees the same content the printer would emit.
    /// </summary>
    Task<RetailPOS.Reporting.Designs.InvoiceDocument> BuildSalesDocumentAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Returns the per-document-type invoice design (paper size,
    /// custom dimensions, page background image). Used by Designer
    /// to seed its UI controls.
    /// </summary>
    Task<RetailPOS.Reporting.Designs.InvoiceDesign> GetDesignAsync(string documentType, CancellationToken ct = default);

    // Sales Return
    Task ShowCreditNoteAsync(int salesReturnId, CancellationToken ct = default);

    // Purchase Return
    Task ShowDebitNoteAsync(int purchaseReturnId, CancellationToken ct = default);

    // Quotation
    Task ShowQuotationAsync(int quotationId, CancellationToken ct = default);
    /// <summary>
    /// Builds the quotation document without rendering, mirroring BuildSalesDocumentAsync for
    /// previews.
    /// </summary>
    Task<RetailPOS.Reporting.Designs.InvoiceDocument> BuildQuotationDocumentAsync(int quotationId, CancellationToken ct = default);

    // Delivery
    Task ShowDeliveryNoteAsync(int salesInvoiceId, CancellationToken ct = default);

    // Statement
    Task ShowCustomerStatementAsync(int customerId, System.DateTime fromDate, System.DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// The date range bounds which ledger rows the statement includes.
    /// </summary>
    Task ShowSupplierStatementAsync(int supplierId, System.DateTime fromDate, System.DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Resolve the active A4 shop block (name + VAT number) the
    /// designer pins inside the four standard bands. Returns null when no
    /// shop exists yet; callers should treat that as "skip the header".
    /// </summary>
    Task<RetailPOS.Application.DTOs.BillShopDto> GetBillShopAsync(CancellationToken ct = default);
}
