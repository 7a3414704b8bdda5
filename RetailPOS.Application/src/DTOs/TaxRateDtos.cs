/*
 * Immutable records for tax rates; both default VatCategory to "Standard" when the caller omits
 * it.
 */
namespace RetailPOS.Application.DTOs;

public record TaxRateDto(
    int    Id,
    string Name,
    decimal Rate,
    bool   IsActive,
    string VatCategory = "Standard"
);

/// <summary>
/// Same fields as TaxRateDto minus Id.
/// </summary>
public record UpsertTaxRateDto(
    string Name,
    decimal Rate,
    bool IsActive,
    string VatCategory = "Standard"
);
