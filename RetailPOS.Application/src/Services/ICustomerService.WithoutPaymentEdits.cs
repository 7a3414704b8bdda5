/*
 * Declares async customer search and CRUD, balance and ledger reads, a receivables list, and
 * payment recording and history. The int returned by CreateAsync is the kind of id that the
 * update, delete, balance, ledger and payment calls take. RecordPaymentAsync takes the amount,
 * mode, reference and date, with slip number, notes, terminal and money account optional. Every
 * call accepts a cancellation token that defaults to none.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Services behind the customer ledger and settlement.
/// </summary>
public interface ICustomerService
{
    // ── Customer CRUD ────────────────────────────────────────────────────────

    Task<IReadOnlyList<CustomerListItemDto>> SearchAsync(string? searchText, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a null.
    /// </summary>
    Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);

    // ── Ledger ───────────────────────────────────────────────────────────────

    /// <summary>Current outstanding balance.</summary>
    Task<decimal> GetCurrentBalanceAsync(int customerId, CancellationToken ct = default);

    /// <summary>
    /// The result is not nullable, unlike GetByIdAsync.
    /// </summary>
    Task<CustomerLedgerDto> GetLedgerAsync(int customerId, CancellationToken ct = default);

    /// <summary>Customers with an outstanding balance, for the receivables screen.</summary>
    Task<IReadOnlyList<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default);

    // ── Receipts ─────────────────────────────────────────────────────────────

    Task<int> RecordPaymentAsync(
        int customerId,
        decimal amount,
        string paymentMode,
        string reference,
        DateTime paymentDate,
        string? slipNo = null,
        string? notes = null,
        int? terminalId = null,
        int? moneyAccountId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same customer id that RecordPaymentAsync uses.
    /// </summary>
    Task<IReadOnlyList<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default);
}
