/*
 * Implements ICustomerApiClient by forwarding to an ICustomerService in the same process, and adds
 * only two things. List results are copied into Lists. Recording a payment fills in the terminal
 * from the current UserSessionService when the caller gives none. Search, create, update, delete,
 * ledger and receivables calls otherwise pass their arguments and cancellation token through
 * unchanged.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectCustomerApiClient : ICustomerApiClient
{
    private readonly ICustomerService _service;
    /// <summary>
    /// Read only inside RecordPaymentAsync, at call time, so the terminal used is the one the
    /// session holds when the payment is recorded, not when this client was built.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectCustomerApiClient(ICustomerService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<CustomerListItemDto>> SearchAsync(string? search, CancellationToken ct = default)
        => (await _service.SearchAsync(search, ct)).ToList();

    public Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default) => _service.CreateAsync(dto, ct);
    public Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default) => _service.UpdateAsync(id, dto, ct);
    public Task DeleteAsync(int id, CancellationToken ct = default) => _service.DeleteAsync(id, ct);

    // Phase 14 — credit / AR ------------------------------------------------

    public Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default) => _service.GetCurrentBalanceAsync(id, ct);

    public Task<CustomerLedgerDto> GetLedgerAsync(int id, CancellationToken ct = default) => _service.GetLedgerAsync(id, ct);

    public async Task<List<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
        => (await _service.GetReceivablesAsync(ct)).ToList();

    /// <summary>
    /// An explicit terminalId wins, and only null falls back to _session.TerminalId. For example,
    /// terminalId null with a session on terminal 3 records the payment against terminal 3, while
    /// terminalId 5 records it against 5 whatever the session holds. All other arguments, including
    /// the optional slip, notes and account, pass through unchanged.
    /// </summary>
    public Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default)
        => _service.RecordPaymentAsync(customerId, amount, paymentMode, reference, paymentDate, slipNo, notes, terminalId ?? _session.TerminalId, moneyAccountId, ct);

    public async Task<List<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
        => (await _service.GetPaymentHistoryAsync(customerId, ct)).ToList();
}
