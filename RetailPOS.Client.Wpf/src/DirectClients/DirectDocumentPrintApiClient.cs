/*
 * Passes credit-note, return lookup and statement requests unchanged to the document print data
 * service. Every method returns the service's task directly, with no awaiting or copying.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Direct <see cref="IDocumentPrintApiClient"/> — forwards getting a
/// credit-note document, return-reference lookup and statement generation to
/// <see cref="IDocumentPrintDataService"/> in-process.</summary>
public class DirectDocumentPrintApiClient : IDocumentPrintApiClient
{
    private readonly IDocumentPrintDataService _service;
    public DirectDocumentPrintApiClient(IDocumentPrintDataService service) { _service = service; }

    public Task<CreditNotePrintDto> GetCreditNoteAsync(int salesReturnId, CancellationToken ct = default)
        => _service.GetCreditNoteAsync(salesReturnId, ct);

    /// <summary>
    /// The service's read-only list is handed back as-is, so callers get no List copy.
    /// </summary>
    public Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
        => _service.GetReturnsForInvoiceAsync(salesInvoiceId, ct);

    /// <summary>
    /// Customer and supplier statements take the same date pair. Neither range is checked here.
    /// </summary>
    public Task<AccountStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetCustomerStatementAsync(customerId, fromDate, toDate, ct);

    public Task<AccountStatementDto> GetSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetSupplierStatementAsync(supplierId, fromDate, toDate, ct);
}
