using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IInvoiceAmendApiClient"/>. Calls the
/// shared <see cref="IInvoiceAmendService"/> directly. The acting user is taken from
/// the current user session when one is present; otherwise the supplied user id is used.
/// </summary>
public class DirectInvoiceAmendApiClient : IInvoiceAmendApiClient
{
    private readonly IInvoiceAmendService _service;
    private readonly UserSessionService _session;

    public DirectInvoiceAmendApiClient(IInvoiceAmendService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public Task<IReadOnlyList<ShiftInvoiceDto>> GetShiftInvoicesAsync(int terminalId, CancellationToken ct = default)
        => _service.GetShiftInvoicesAsync(terminalId, ct);

    /// <summary>
    /// The userId parameter is only a fallback. Whenever the session has a UserId it wins, so a
    /// caller cannot act under a different user while someone is signed in.
    /// </summary>
    public Task<AmendResultDto> TakeBackForModifyAsync(int invoiceId, int terminalId, int userId, string reason, CancellationToken ct = default)
    {
        // Prefer the signed-in session user when present.
        var actingUserId = _session.UserId ?? userId;
        return _service.TakeBackForModifyAsync(invoiceId, terminalId, actingUserId, reason, ct);
    }
}
