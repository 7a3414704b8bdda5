namespace RetailPOS.Application.DTOs;

/// <summary>
/// Lightweight DTO representing a delivery driver — used in the driver dropdown
/// shown on the Assign Deliveries page.
/// </summary>
public record DeliveryDriverOptionDto(int Id, string Name);
