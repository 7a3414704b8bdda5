/*
 * Positional record pairing a component product id with a required quantity and a unit id.
 */
namespace RetailPOS.Application.DTOs;

public record BomLineInputDto(
    int ComponentProductId,
    decimal QtyRequired,
    int UnitId);
