/*
 * Covers supplier search, details, create, update, delete, balance, groups, payment terms,
 * payments and ledger by passing each call to the injected supplier service. The session is read
 * in just one place, where RecordPaymentAsync fills in a missing terminal id. Collection results
 * are awaited and copied into a new List, while other calls return the service task directly.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ISupplierApiClient"/> for thin-client mode
/// (where there's no separately-running API server to talk to over HTTP). Forwards
/// every call straight to <see cref="ISupplierService"/>.
/// </summary>
public class DirectSupplierApiClient : ISupplierApiClient
{
    private readonly ISupplierService _service;
    private readonly UserSessionService _session;

    public DirectSupplierApiClient(ISupplierService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<SupplierListItemDto>> SearchAsync(string? search, CancellationToken ct = default)
        => (await _service.SearchAsync(search, ct)).ToList();

    public Task<SupplierDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public Task<int> CreateAsync(UpsertSupplierDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    public Task UpdateAsync(int id, UpsertSupplierDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);

    /// <summary>
    /// The balance is served by the service's current-balance method, and its decimal is returned
    /// with no rounding here.
    /// </summary>
    public Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default)
        => _service.GetCurrentBalanceAsync(id, ct);

    public async Task<List<SupplierGroupDto>> GetGroupsAsync(CancellationToken ct = default)
        => (await _service.GetGroupsAsync(ct)).ToList();

    public async Task<List<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken ct = default)
        => (await _service.GetPaymentTermsAsync(ct)).ToList();

    /// <summary>
    /// Here the caller comes first, the reverse of the purchase invoice user id. An explicit
    /// terminalId of 5 is kept even when the session holds 2, and only a null terminalId takes the
    /// session value. All optional arguments are forwarded in the service's parameter order.
    /// </summary>
    public Task<int> RecordPaymentAsync(int supplierId, decimal amount, string paymentMode,
        string? reference, DateTime paymentDate, string? slipNo = null, string? notes = null,
        int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default)
        => _service.RecordPaymentAsync(supplierId, amount, paymentMode, reference, paymentDate,
            slipNo, notes, terminalId ?? _session.TerminalId, moneyAccountId, ct);

    public async Task<List<SupplierPaymentDto>> GetPaymentHistoryAsync(int supplierId, CancellationToken ct = default)
        => (await _service.GetPaymentHistoryAsync(supplierId, ct)).ToList();

    public Task<SupplierLedgerDto> GetLedgerAsync(int supplierId, CancellationToken ct = default)
        => _service.GetLedgerAsync(supplierId, ct);

    /// <summary>
    /// Payment updates and deletes are keyed by payment id alone and get no terminal stamping.
    /// </summary>
    public Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default)
        => _service.UpdatePaymentAsync(paymentId, dto, ct);

    public Task DeletePaymentAsync(int paymentId, CancellationToken ct = default)
        => _service.DeletePaymentAsync(paymentId, ct);
}
