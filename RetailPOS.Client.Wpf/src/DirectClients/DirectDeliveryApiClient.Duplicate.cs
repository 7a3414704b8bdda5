/*
 * Implements IDeliveryApiClient in process over an IDeliveryService, covering both order
 * assignment and driver live updates. List queries are awaited and copied into Lists. Assignment
 * and failure marking return the service's tasks directly. ApplyLiveUpdateAsync is the one call
 * that adds data: it takes the terminal from UserSessionService when the caller leaves it null.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectDeliveryApiClient : IDeliveryApiClient
{
    private readonly IDeliveryService _service;
    /// <summary>
    /// Consulted only when ApplyLiveUpdateAsync receives a null terminalId, and read at call time.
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

    public Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default)
        => _service.AssignDeliveryAsync(salesInvoiceId, deliveryDriverId, ct);

    public Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default)
        => _service.MarkFailedAsync(deliveryId, reason, ct);

    // Phase 34: direct in-process binding for the driver-app surface.
    public async Task<List<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default)
        => (await _service.GetActiveDeliveriesAsync(ct)).ToList();

    /// <summary>
    /// Every other argument, including null coordinates, amounts, notes and failure reason, is
    /// passed through as given, and only terminalId is replaced. For example, terminalId null while
    /// the session holds terminal 2 sends 2, and terminalId 7 sends 7.
    /// </summary>
    public Task ApplyLiveUpdateAsync(
        int deliveryId, string status, double? latitude, double? longitude, DateTime? completedAt,
        decimal? amountCollected, string? collectionPaymentMode, string? notes, string? failureReason,
        int? terminalId = null, CancellationToken ct = default)
        => _service.ApplyLiveUpdateAsync(
            deliveryId, status, latitude, longitude, completedAt,
            amountCollected, collectionPaymentMode, notes, failureReason,
            terminalId ?? _session.TerminalId, ct);
}
