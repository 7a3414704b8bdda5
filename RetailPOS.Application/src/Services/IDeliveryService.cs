using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Driver dispatch. Opt-in: a sale routed to a delivery driver instead of
/// <see cref="ISalesInvoiceService.DespatchAsync"/>'s immediate despatch.
/// </summary>
public interface IDeliveryService
{
    /// <summary>
    /// Every user flagged as a delivery driver; empty (not a throw) when none are flagged.
    /// </summary>
    Task<IReadOnlyList<DeliveryDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);

    /// <summary>Every invoice still awaiting delivery.</summary>
    Task<IReadOnlyList<PendingDeliveryDto>> GetPendingDeliveriesAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates the delivery for a live sale, once — at most one active delivery per sales invoice.
    /// </summary>
    Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default);

    /// <summary>
    /// Starts a pending delivery.
    /// </summary>
    Task<DeliveryResultDto> StartDeliveryAsync(int deliveryId, CancellationToken ct = default);

    /// <summary>
    /// Appends one location ping for a delivery.
    /// </summary>
    Task RecordLocationPingAsync(RecordLocationPingDto dto, CancellationToken ct = default);

    /// <summary>
    /// Completes a delivery: stamps the completion time and amount collected and reduces stock
    /// for the sale in the same transaction.
    /// </summary>
    Task<DeliveryResultDto> CompleteDeliveryAsync(CompleteDeliveryDto dto, CancellationToken ct = default);

    /// <summary>
    /// Marks a delivery failed with the given reason.
    /// </summary>
    Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default);

    /// <summary>
    /// Deliveries assigned to one driver.
    /// </summary>
    Task<IReadOnlyList<DeliveryResultDto>> GetDriverDeliveriesAsync(int deliveryDriverId, CancellationToken ct = default);
    /// <summary>Deliveries currently under way.</summary>
    Task<IReadOnlyList<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default);
    /// <summary>Applies a live status update to a delivery. <paramref name="terminalId"/> is explicit.</summary>
    Task ApplyLiveUpdateAsync(int deliveryId, string status, double? latitude, double? longitude, DateTime? completedAt, decimal? amountCollected, string? collectionPaymentMode, string? notes, string? failureReason, int? terminalId = null, CancellationToken ct = default);
}
