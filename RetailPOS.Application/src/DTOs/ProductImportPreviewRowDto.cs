/*
 * Wraps one import row with a validity flag, an optional message and five booleans marking whether
 * its category, brand, base, sales and purchase units will be created.
 */
namespace RetailPOS.Application.DTOs;

public record ProductImportPreviewRowDto(
    ProductImportRowDto Row,
    bool IsValid,
    string? Message,
    bool CategoryWillBeCreated,
    bool BrandWillBeCreated,
    bool BaseUnitWillBeCreated,
    bool SalesUnitWillBeCreated,
    bool PurchaseUnitWillBeCreated);
