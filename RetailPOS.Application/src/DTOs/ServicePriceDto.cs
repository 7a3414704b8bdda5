/*
 * Pairs a service name with its price in one immutable record.
 */
namespace RetailPOS.Application.DTOs;

public record ServicePriceDto(string Name, decimal Price);
