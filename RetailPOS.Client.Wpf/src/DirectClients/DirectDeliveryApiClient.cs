/*
 * Implements the delivery client interface by forwarding driver, pending, assignment, failure and
 * live-update calls to an injected delivery service. It also holds the user session so it can fill
 * in the terminal id for live updates when the caller leaves it out. List results are awaited and
 * copied; every other call returns the service's task.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Sprint A-2 — Serverless (Direct) implementation of IDeliveryApiClient.
/// </summary>
public class DirectDeliveryApiClient : IDeliveryApiClient
{
    private readonly IDeliveryService _service;
    /// <summary>
    /// Read only by ApplyLiveUpdateAsync for its terminal-id fallback.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectDeliveryApiClient(IDeliveryService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<DeliveryDriverOptionDto>> GetDriversAsync(CancellationToken ct = default)
        => (await _service.GetDriversAsync(ct)).ToList();

    public async Task<List<PendingDeliveryDto>> GetPendingDeliveriesAsync(CancellationToken ct = default)
        => (await _service.GetPendingDeliveriesAsync(ct)).ToList();

    /// <summary>
    /// Assignment links a sales invoice to a driver by id; the result DTO comes straight from the
    /// service.
    /// </summary>
    public Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default)
        => _service.AssignDeliveryAsync(salesInvoiceId, deliveryDriverId, ct);

    public Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default)
        => _service.MarkFailedAsync(deliveryId, reason, ct);

    public async Task<List<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default)
        => (await _service.GetActiveDeliveriesAsync(ct)).ToList();

    /// <summary>
    /// All values are forwarded unchanged except terminalId, which falls back to the session's
    /// terminal when null. For example, an update sent with no terminal while the session holds
    /// terminal 2 is applied as terminal 2.
    /// </summary>
    public Task ApplyLiveUpdateAsync(int deliveryId, string status, double? latitude, double? longitude,
        DateTime? completedAt, decimal? amountCollected, string? collectionPaymentMode, string? notes,
        string? failureReason, int? terminalId = null, CancellationToken ct = default)
        => _service.ApplyLiveUpdateAsync(deliveryId, status, latitude, longitude, completedAt,
            amountCollected, collectionPaymentMode, notes, failureReason, terminalId ?? _session.TerminalId, ct);
}
