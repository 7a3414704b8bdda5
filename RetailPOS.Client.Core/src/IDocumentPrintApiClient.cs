/*
 * Fetches print data for credit notes and party statements. Credit notes are keyed by
 * salesReturnId, and GetReturnsForInvoiceAsync lists an invoice's returns as summaries. Customer
 * and supplier statements share AccountStatementDto and take a party id plus a date range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the document-print module.
/// </summary>
public interface IDocumentPrintApiClient
{
    Task<CreditNotePrintDto> GetCreditNoteAsync(int salesReturnId, CancellationToken ct = default);
    Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);
    Task<AccountStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<AccountStatementDto> GetSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
