namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record CateringHireItemDto(
    int Id, string Code, string Name, string? NameLocal, string? Category,
    decimal OwnedQty, decimal ReplacementCost, bool IsActive);
#endif

/// <summary>
/// Omitting IsActive yields true, so an upsert marks the item active unless told otherwise.
/// </summary>
public record UpsertCateringHireItemDto(
    int Id, string Code, string Name, string? NameLocal, string? Category,
    decimal OwnedQty, decimal ReplacementCost, bool IsActive = true);
