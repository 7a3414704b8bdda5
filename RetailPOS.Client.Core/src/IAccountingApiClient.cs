/*
 * Declares the client contract for accounts, bank accounts, ledgers, manual journal entries,
 * opening balances and fiscal periods. Every call is asynchronous and takes an optional
 * cancellation token.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IAccountingApiClient
{
    Task<List<AccountDto>> GetAccountsAsync(CancellationToken ct = default);
    Task<List<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default);
    /// <summary>
    /// The account id is nullable, so the signature lets a caller pass null instead of an id.
    /// </summary>
    Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default);
    Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default);
    Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default);
    Task DeactivateAccountAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// The account and both dates are nullable, so any of them may be left unset. The result is one
    /// ledger DTO, not a list.
    /// </summary>
    Task<LedgerResultDto> GetLedgerAsync(int? accountId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default);
    Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default);
    /// <summary>
    /// Unlike GetLedgerAsync, both dates are required here.
    /// </summary>
    Task<List<JournalEntryResultDto>> GetJournalEntriesAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    // Fiscal periods -------------------------------------------
    /// <summary>Period status across a whole fiscal year.</summary>
    Task<List<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default);

    /// <summary>Close a fiscal month.</summary>
    Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes = null, CancellationToken ct = default);

    /// <summary>Reopen a previously closed month.</summary>
    Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default);
    Task DeleteManualJournalEntryAsync(int id, CancellationToken ct = default);
    Task SetOpeningBalanceAsync(int accountId, decimal balance, DateTime openingDate, CancellationToken ct = default);
    Task UpdateManualJournalEntryAsync(int id, CreateManualJournalEntryDto dto, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing balance separately from a balance
    /// of zero.
    /// </summary>
    Task<decimal?> GetOpeningBalanceAsync(int accountId, CancellationToken ct = default);
}
