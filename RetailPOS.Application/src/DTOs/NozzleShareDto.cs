/*
 * Immutable record of one nozzle's product, liters and percent figure.
 */
namespace RetailPOS.Application.DTOs;

public record NozzleShareDto(string NozzleName, string ProductName, decimal Liters, decimal Percent);
