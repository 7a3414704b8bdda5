// ═══════════════════════════════════════════════════════════════
// DirectInvoiceAmendApiClient.cs
// Embedded/Standalone-mode twin of ServerInvoiceAmendApiClient — local
// IInvoiceAmendService instead of HTTP API.
// ═══════════════════════════════════════════════════════════════
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Adapts IInvoiceAmendService for embedded mode, filling in the acting user from the local
/// session.
/// </summary>
public class DirectInvoiceAmendApiClient : IInvoiceAmendApiClient
{
    private readonly IInvoiceAmendService _service;
    /// <summary>
    /// Read on each take-back call rather than at construction, so a sign-in change after this
    /// client is built is still picked up.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectInvoiceAmendApiClient(IInvoiceAmendService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default)
        => _service.GetShiftInvoicesAsync(terminalId, ct);

    // The signed-in session user takes precedence; the supplied userId is only
    // used when the session has none.
    public Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default)
        => _service.TakeBackForModifyAsync(invoiceId, terminalId, _session.UserId ?? userId, reason, ct);
}
