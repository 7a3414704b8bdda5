/*
 * Adapts the accounting service to the client interface, holding only the single service reference
 * given to the constructor. Methods whose service call yields a sequence await it and copy the
 * items into a new List. Every other method hands back the service's own Task untouched, so its
 * result, cancellation and faults come straight from the service. No state beyond that reference
 * is kept, so calls need no particular order.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IAccountingApiClient"/>. Delegates to
/// IAccountingService in RetailPOS.Application. Returns lists materialised (ToList()).
/// Pure pass-through — no business logic here.
/// </summary>
public class DirectAccountingApiClient : IAccountingApiClient
{
    /// <summary>
    /// Set once in the constructor and used by every method; nothing here reassigns it.
    /// </summary>
    private readonly IAccountingService _service;

    public DirectAccountingApiClient(IAccountingService service)
    {
        _service = service;
    }

    /// <summary>
    /// Awaits the service and copies the returned items into a fresh List, so a caller can add or
    /// remove entries without changing the collection the service produced.
    /// </summary>
    public async Task<List<AccountDto>> GetAccountsAsync(CancellationToken ct = default)
        => (await _service.GetAccountsAsync(ct)).ToList();

    public async Task<List<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default)
        => (await _service.GetBankAccountsAsync(ct)).ToList();

    /// <summary>
    /// A null accountId is forwarded as null; what that means is decided by the service.
    /// </summary>
    public Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default)
        => _service.SetDefaultBankAccountAsync(accountId, ct);

    public Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default)
        => _service.CreateAccountAsync(dto, ct);

    public Task<decimal?> GetOpeningBalanceAsync(int accountId, CancellationToken ct = default)
        => _service.GetOpeningBalanceAsync(accountId, ct);

    public Task SetOpeningBalanceAsync(int accountId, decimal balance, DateTime openingDate,
        CancellationToken ct = default)
        => _service.SetOpeningBalanceAsync(accountId, balance, openingDate, ct);

    public Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default)
        => _service.UpdateAccountAsync(id, dto, ct);

    public Task DeactivateAccountAsync(int id, CancellationToken ct = default)
        => _service.DeactivateAccountAsync(id, ct);

    public async Task<LedgerResultDto> GetLedgerAsync(int? accountId, DateTime? fromDate, DateTime? toDate,
        CancellationToken ct = default)
    {
        // The service returns a tuple of entries and totals; only the entries are copied into a
        // List, while totals goes into the result object as given.
        var (entries, totals) = await _service.GetLedgerAsync(accountId, fromDate, toDate, ct);
        return new LedgerResultDto(entries.ToList(), totals);
    }

    public Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default)
        => _service.PostManualJournalEntryAsync(dto, ct);

    public Task UpdateManualJournalEntryAsync(int id, CreateManualJournalEntryDto dto, CancellationToken ct = default)
        => _service.UpdateManualJournalEntryAsync(id, dto, ct);

    public Task DeleteManualJournalEntryAsync(int id, CancellationToken ct = default)
        => _service.DeleteManualJournalEntryAsync(id, ct);

    public async Task<List<JournalEntryResultDto>> GetJournalEntriesAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
        => (await _service.GetJournalEntriesAsync(fromDate, toDate, ct)).ToList();

    public async Task<List<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default)
        => (await _service.GetPeriodsAsync(year, ct)).ToList();

    /// <summary>
    /// The closing user's id comes from the caller here, whereas the backup client reads it from
    /// the session.
    /// </summary>
    public Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes,
        CancellationToken ct = default)
        => _service.ClosePeriodAsync(year, month, closedByUserId, notes, ct);

    public Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default)
        => _service.ReopenPeriodAsync(year, month, ct);
}
