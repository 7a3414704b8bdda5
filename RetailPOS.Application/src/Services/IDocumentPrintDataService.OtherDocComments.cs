using System;
using System.Collections.Generic;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Read-only data assembly for the on-screen print/export cards
/// (credit-note print, Sales ▸ Returns, account statements).
/// </summary>
public interface IDocumentPrintDataService
{
    /// <summary>Credit note (sales return) document model.</summary>
    Task<CreditNotePrintDto> GetCreditNoteAsync(int salesReturnId, CancellationToken ct = default);

    /// <summary>Returns registered against an invoice.</summary>
    Task<IReadOnlyList<SalesReturnSummaryDto>> GetReturnsForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>Customer ledger as a printable statement.</summary>
    Task<AccountStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Supplier ledger as a printable statement.</summary>
    Task<AccountStatementDto> GetSupplierStatementAsync(int supplierId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
