/*
 * Holds the same fields as TaxRateDto minus Id; VatCategory likewise defaults to "Standard".
 */
namespace RetailPOS.Application.DTOs;

public record UpsertTaxRateDto(string Name, decimal Rate, bool IsActive, string VatCategory = "Standard");
