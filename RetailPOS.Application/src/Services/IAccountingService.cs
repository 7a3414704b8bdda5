using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Services behind the accountant's own workspace: the chart of accounts, the
/// ledger reports, manual journal entries, and period close.
/// </summary>
public interface IAccountingService
{
    // ── Chart of accounts ────────────────────────────────────────────────────

    Task<IReadOnlyList<AccountDto>> GetAccountsAsync(CancellationToken ct = default);
    /// <summary>
    /// The accounts offered when choosing a bank account, including the default one.
    /// </summary>
    Task<IReadOnlyList<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default);

    /// <summary>
    /// Sets the default bank account. Null clears it.
    /// </summary>
    Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default);

    /// <summary>
    /// Returns the new account's id.
    /// </summary>
    Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default);
    /// <summary>
    /// Takes the same shape as create, so every field is sent again.
    /// </summary>
    Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default);

    /// <summary>Switches an account off.</summary>
    Task DeactivateAccountAsync(int id, CancellationToken ct = default);

    // ── Ledger ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Ledger entries for an account and period, with their summary.
    /// </summary>
    Task<(IReadOnlyList<LedgerEntryDto> Entries, LedgerSummaryDto Summary)> GetLedgerAsync(
        int? accountId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default);

    /// <summary>Posts a journal entry typed by the accountant.</summary>
    Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default);

    /// <summary>Replaces the lines of a journal entry typed by the accountant.</summary>
    Task UpdateManualJournalEntryAsync(int id, CreateManualJournalEntryDto dto, CancellationToken ct = default);

    Task DeleteManualJournalEntryAsync(int id, CancellationToken ct = default);

    /// <summary>An account's opening balance; null when none has been set.</summary>
    Task<decimal?> GetOpeningBalanceAsync(int accountId, CancellationToken ct = default);

    Task SetOpeningBalanceAsync(int accountId, decimal balance, DateTime openingDate, CancellationToken ct = default);

    /// <summary>
    /// Both dates are required here, unlike the ledger query, where either may be null.
    /// </summary>
    Task<IReadOnlyList<JournalEntryResultDto>> GetJournalEntriesAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    // ── Period close ─────────────────────────────────────────────────────────

    Task<IReadOnlyList<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default);

    /// <summary>Closes a month.</summary>
    Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes, CancellationToken ct = default);

    /// <summary>
    /// Reopening a month allows postings dated in it again.
    /// </summary>
    Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default);
}
