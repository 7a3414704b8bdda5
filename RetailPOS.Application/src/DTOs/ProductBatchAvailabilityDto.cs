namespace RetailPOS.Application.DTOs;

/// <summary>
/// Compact batch info returned when a TracksBatches product is scanned.
/// Used to populate the batch picker in the POS cart line item.
/// </summary>
public record ProductBatchAvailabilityDto(
    int       Id,
    string    BatchNo,
    DateTime? ExpiryDate,
    decimal   QuantityAvailable
);
