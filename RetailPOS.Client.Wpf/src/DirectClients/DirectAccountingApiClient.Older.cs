/*
 * Serves the accounting client interface in-process by forwarding each call to the injected
 * accounting service with the same arguments and cancellation token. The read methods await the
 * service and copy its sequence into a new List, because the interface promises List. The account,
 * journal-posting and period methods return the service's task unchanged, with no checks added
 * here.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectAccountingApiClient : IAccountingApiClient
{
    /// <summary>
    /// The only state. It is set once in the constructor and shared by every call on this instance.
    /// </summary>
    private readonly IAccountingService _service;
    public DirectAccountingApiClient(IAccountingService service) { _service = service; }

    public async Task<List<AccountDto>> GetAccountsAsync(CancellationToken ct = default)
        => [.. await _service.GetAccountsAsync(ct)];

    public async Task<List<BankAccountOptionDto>> GetBankAccountsAsync(CancellationToken ct = default)
        => [.. await _service.GetBankAccountsAsync(ct)];

    /// <summary>
    /// Pass-through members without the async keyword hand back the service's own task. So if the
    /// service throws before returning a task, the exception surfaces at the call itself rather
    /// than when the task is awaited.
    /// </summary>
    public Task SetDefaultBankAccountAsync(int? accountId, CancellationToken ct = default)
        => _service.SetDefaultBankAccountAsync(accountId, ct);

    public Task<int> CreateAccountAsync(CreateAccountDto dto, CancellationToken ct = default)
        => _service.CreateAccountAsync(dto, ct);

    public Task UpdateAccountAsync(int id, CreateAccountDto dto, CancellationToken ct = default)
        => _service.UpdateAccountAsync(id, dto, ct);

    public Task DeactivateAccountAsync(int id, CancellationToken ct = default)
        => _service.DeactivateAccountAsync(id, ct);

    /// <summary>
    /// The service yields a tuple of entries and summary. The entries are copied into a List, and
    /// both are packed into one result DTO for the caller.
    /// </summary>
    public async Task<LedgerResultDto> GetLedgerAsync(int? accountId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        var (entries, summary) = await _service.GetLedgerAsync(accountId, fromDate, toDate, ct);
        return new LedgerResultDto([.. entries], summary);
    }

    public Task<int> PostManualJournalEntryAsync(CreateManualJournalEntryDto dto, CancellationToken ct = default)
        => _service.PostManualJournalEntryAsync(dto, ct);

    public async Task<List<JournalEntryResultDto>> GetJournalEntriesAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => [.. await _service.GetJournalEntriesAsync(fromDate, toDate, ct)];

    public async Task<List<AccountingPeriodDto>> GetPeriodsAsync(int year, CancellationToken ct = default)
        => [.. await _service.GetPeriodsAsync(year, ct)];

    public Task ClosePeriodAsync(int year, int month, int closedByUserId, string? notes, CancellationToken ct = default)
        => _service.ClosePeriodAsync(year, month, closedByUserId, notes, ct);

    public Task ReopenPeriodAsync(int year, int month, CancellationToken ct = default)
        => _service.ReopenPeriodAsync(year, month, ct);
}
