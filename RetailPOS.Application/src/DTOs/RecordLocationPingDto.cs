namespace RetailPOS.Application.DTOs;

/// <summary>
/// Sent by the driver's phone while on an active delivery.
/// </summary>
public record RecordLocationPingDto(
    int    DeliveryId,
    double Latitude,
    double Longitude);
