/*
 * Positional record for one loaded product line: product, optional compartment number, litres and
 * purchase rate.
 */
namespace RetailPOS.Application.DTOs;

public record FuelTripLoadDto(
    int ProductId,
    string ProductName,
    int? CompartmentNo,
    decimal QuantityLiters,
    decimal PurchaseRate);
