/*
 * Handles purchase invoices in-process: create, lookup, recent list, voiding, number preview,
 * history search and replacement. Session values are filled into requests before they reach the
 * invoice service. A terminal id is taken from the session only when the incoming DTO leaves it
 * null. For void and replace, the session user id overrides the caller's user id whenever the
 * session has one. List results are awaited and copied into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IPurchaseInvoiceApiClient"/> for thin-client mode
/// (no separately-running API server). Forwards every call straight to
/// <see cref="IPurchaseInvoiceService"/>, stamping <see cref="UserSessionService.UserId"/> /
/// <see cref="UserSessionService.TerminalId"/> where appropriate (mirrors
/// <see cref="DirectSupplierApiClient"/>).
/// </summary>
public class DirectPurchaseInvoiceApiClient : IPurchaseInvoiceApiClient
{
    private readonly IPurchaseInvoiceService _service;
    private readonly UserSessionService _session;

    public DirectPurchaseInvoiceApiClient(IPurchaseInvoiceService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<PurchaseInvoiceResultDto> CreateInvoiceAsync(CreatePurchaseInvoiceDto dto, CancellationToken ct = default)
    {
        // The with-expression builds a new record, so the caller's dto keeps its null TerminalId.
        // A dto with a null TerminalId and a session TerminalId of 4 reaches the service with 4,
        // while a dto already holding 7 is passed as is.
        var stamped = dto.TerminalId is null
            ? dto with { TerminalId = _session.TerminalId }
            : dto;
        return _service.CreateInvoiceAsync(stamped, ct);
    }

    public Task<PurchaseInvoiceResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => _service.GetByIdAsync(id, ct);

    public async Task<List<PurchaseInvoiceListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, ct)).ToList();

    /// <summary>
    /// The session comes first: with a session UserId of 3 and a voidedByUserId of 9, the service
    /// gets 3, and only a null session user lets 9 through.
    /// </summary>
    public Task<PurchaseInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default)
        => _service.VoidInvoiceAsync(invoiceId, _session.UserId ?? voidedByUserId, reason, ct);

    public Task<string> PreviewNextInvoiceNoAsync(CancellationToken ct = default)
        => _service.PreviewNextInvoiceNoAsync(ct);

    public async Task<List<PurchaseHistoryItemDto>> SearchHistoryAsync(
        DateTime fromDate, DateTime toDate, string? searchText, CancellationToken ct = default)
        => (await _service.SearchHistoryAsync(fromDate, toDate, searchText, ct)).ToList();

    public Task<PurchaseInvoiceResultDto> ReplaceInvoiceAsync(
        int originalInvoiceId, CreatePurchaseInvoiceDto replacement, int modifiedByUserId, string reason,
        CancellationToken ct = default)
    {
        var stamped = replacement.TerminalId is null
            ? replacement with { TerminalId = _session.TerminalId }
            : replacement;
        // The replacement is stamped the same way as a new invoice, and the original invoice id
        // and reason pass through untouched.
        return _service.ReplaceInvoiceAsync(
            originalInvoiceId, stamped, _session.UserId ?? modifiedByUserId, reason, ct);
    }
}
