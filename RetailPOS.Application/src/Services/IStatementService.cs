using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Customer statements, each carrying a true opening balance carried forward from before fromDate.
/// </summary>
public interface IStatementService
{
    /// <summary>
    /// The real ledger report — sales, receipts, and returns over
    /// [fromDate, toDate], plus the true opening balance before fromDate. Supersedes
    /// the earlier invoice-only HTML statement.
    /// </summary>
    Task<CustomerStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Per credit customer: opening balance before fromDate, period debits (sales +
    /// other charges) and credits (receipts + refunds-of-a-return), and closing balance
    /// at toDate. Customers with no activity and no opening balance in the period are
    /// excluded.
    /// </summary>
    Task<IReadOnlyList<StatementSummaryRowDto>> GetStatementSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>PDF version of <see cref="GetCustomerStatementAsync"/> — the real
    /// opening-balance ledger, so the printed/WhatsApp'd statement matches what's on
    /// screen. How the statement reaches the customer is decided by the caller, as with
    /// the other PDF generators.</summary>
    Task<byte[]> GenerateStatementPdfAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
