namespace RetailPOS.Application.DTOs;

/// <summary>
/// Read-side DTO for a product category.
/// </summary>
public record CategoryDto(
    int Id,
    string Code,
    string Name,
    int? ParentCategoryId,
    string? ParentCategoryName,
    int? DefaultTaxRateId,
    string? IconPath,
    string? Description,
    int DisplayOrder,
    bool IsActive,
    int ProductCount);

/// <summary>
/// Write-side DTO for create + update.
/// </summary>
public record UpsertCategoryDto(
    string Code,
    string Name,
    int? ParentCategoryId,
    int? DefaultTaxRateId,
    string? IconPath,
    string? Description,
    int DisplayOrder,
    bool IsActive);
