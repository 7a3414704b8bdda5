using System;
using System.Collections.Generic;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Home-delivery management: dispatch, driver workflow, and POD capture.</summary>
public interface IDeliveryService
{
    /// <summary>
    /// Driver options for the assignment picker; their ids feed AssignDeliveryAsync.
    /// </summary>
    Task<IReadOnlyList<DeliveryDriverOptionDto>> GetDriversAsync(CancellationToken ct = default);
    /// <summary>
    /// Sales still awaiting delivery; these are keyed by sales invoice id, which
    /// AssignDeliveryAsync takes.
    /// </summary>
    Task<IReadOnlyList<PendingDeliveryDto>> GetPendingDeliveriesAsync(CancellationToken ct = default);

    /// <summary>Assign a driver to a sale's delivery.</summary>
    Task<DeliveryResultDto> AssignDeliveryAsync(int salesInvoiceId, int deliveryDriverId, CancellationToken ct = default);
    /// <summary>
    /// Takes the delivery id, not the sale id, so it works only after a driver has been assigned.
    /// </summary>
    Task<DeliveryResultDto> StartDeliveryAsync(int deliveryId, CancellationToken ct = default);
    /// <summary>
    /// Returns nothing; a ping is recorded for a delivery and the caller gets no result back.
    /// </summary>
    Task RecordLocationPingAsync(RecordLocationPingDto dto, CancellationToken ct = default);

    /// <summary>Mark a delivery completed with the details captured on delivery.</summary>
    Task<DeliveryResultDto> CompleteDeliveryAsync(CompleteDeliveryDto dto, CancellationToken ct = default);
    /// <summary>
    /// The reason is kept with the failed delivery, in contrast to the success path, which takes a
    /// full capture DTO.
    /// </summary>
    Task<DeliveryResultDto> MarkFailedAsync(int deliveryId, string reason, CancellationToken ct = default);

    /// <summary>Delivery list for a single driver.</summary>
    Task<IReadOnlyList<DeliveryResultDto>> GetDriverDeliveriesAsync(int deliveryDriverId, CancellationToken ct = default);

    /// <summary>Every active delivery across all drivers.</summary>
    Task<IReadOnlyList<DeliveryResultDto>> GetActiveDeliveriesAsync(CancellationToken ct = default);

    /// <summary>Apply a driver-device status update arriving off the live relay.</summary>
    Task ApplyLiveUpdateAsync(
        int deliveryId,
        string status,
        double? latitude,
        double? longitude,
        DateTime? completedAt,
        decimal? amountCollected,
        string collectionPaymentMode,
        string notes,
        string failureReason,
        int? terminalId = null,
        CancellationToken ct = default);
}
