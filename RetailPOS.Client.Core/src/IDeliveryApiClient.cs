/*
 * Declares asynchronous calls for listing drivers and pending deliveries, assigning deliveries,
 * marking them failed, reading active deliveries and applying live status updates.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API contract for home-delivery management.
/// </summary>
public interface IDeliveryApiClient
{
    Task<List<DeliveryDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);

    Task<List<PendingDeliveryDto>> GetPendingDeliveriesAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes a sales invoice id and a driver id, while MarkFailedAsync and ApplyLiveUpdateAsync are
    /// keyed by a delivery id.
    /// </summary>
    Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default);

    Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default);

    // --- Online-Tracking ---
    Task<List<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default);

    /// <param name="terminalId">Terminal of the user applying the update, if any.</param>
    Task ApplyLiveUpdateAsync(int deliveryId, string status, double? latitude, double? longitude,
        DateTime? completedAt, decimal? amountCollected, string? collectionPaymentMode,
        string? notes, string? failureReason, int? terminalId = null, CancellationToken ct = default);
}
