using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Read-only document-print data (credit notes + per-entity account statements).
/// </summary>
public interface IDocumentPrintDataService
{
    /// <summary>A credit note with its shop header and party identity.</summary>
    Task<CreditNotePrintDto> GetCreditNoteAsync(int salesReturnId, CancellationToken ct = default);

    /// <summary>
    /// The selected sale's credit-note headers.
    /// </summary>
    Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>
    /// Running account statement for a customer over [<paramref name="fromDate"/>,
    /// <paramref name="toDate"/>].
    /// </summary>
    Task<AccountStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Same shape as <see cref="GetCustomerStatementAsync"/>, for a supplier.</summary>
    Task<AccountStatementDto> GetSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
