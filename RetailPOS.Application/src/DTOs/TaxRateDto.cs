/*
 * Describes a tax rate with its Id; VatCategory is "Standard" unless given.
 */
namespace RetailPOS.Application.DTOs;

public record TaxRateDto(int Id, string Name, decimal Rate, bool IsActive, string VatCategory = "Standard");
