/*
 * Implements the customer client interface by forwarding customer, ledger and payment calls to an
 * injected customer service. The class also holds the current user session, which it reads in just
 * one place: to supply a terminal id when recording a payment without one. Sequence results are
 * copied into Lists, and all other calls return the service's task directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Sprint B-3 — Serverless (Direct) implementation of ICustomerApiClient.
/// </summary>
public class DirectCustomerApiClient : ICustomerApiClient
{
    private readonly ICustomerService _service;
    /// <summary>
    /// Used only by RecordPaymentAsync, as the fallback source of the terminal id.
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

    public Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);

    /// <summary>
    /// The interface's GetBalanceAsync is mapped onto the service's GetCurrentBalanceAsync; the two
    /// methods have different names.
    /// </summary>
    public Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default)
        => _service.GetCurrentBalanceAsync(id, ct);

    public Task<CustomerLedgerDto> GetLedgerAsync(int id, CancellationToken ct = default)
        => _service.GetLedgerAsync(id, ct);

    public async Task<List<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
        => (await _service.GetReceivablesAsync(ct)).ToList();

    /// <summary>
    /// Every optional value is passed through except terminalId. When it is null, the session's
    /// terminal id is used instead, so a call with no terminalId while the session holds 3 records
    /// the payment against terminal 3. An explicit 7 stays 7.
    /// </summary>
    public Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string? reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null,
        int? moneyAccountId = null, CancellationToken ct = default)
        => _service.RecordPaymentAsync(customerId, amount, paymentMode, reference, paymentDate, slipNo, notes,
            terminalId ?? _session.TerminalId, moneyAccountId, ct);

    public async Task<List<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
        => (await _service.GetPaymentHistoryAsync(customerId, ct)).ToList();

    /// <summary>
    /// Payment edits are addressed by payment id alone, not by customer id.
    /// </summary>
    public Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default)
        => _service.UpdatePaymentAsync(paymentId, dto, ct);

    public Task DeletePaymentAsync(int paymentId, CancellationToken ct = default)
        => _service.DeletePaymentAsync(paymentId, ct);
}
