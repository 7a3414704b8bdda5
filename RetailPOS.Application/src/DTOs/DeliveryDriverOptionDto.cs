/*
 * Immutable id-and-name pair used to offer a delivery driver as a selectable option.
 */
namespace RetailPOS.Application.DTOs;

public record DeliveryDriverOptionDto(
    int    Id,
    string Name
);
