namespace RetailPOS.Application.DTOs;

public record CateringHireItemDto(
    int Id, string Code, string Name, string? NameLocal, string? Category,
    decimal OwnedQty, decimal ReplacementCost, bool IsActive);

/// <summary>
/// Omitting IsActive yields true, so an upsert marks the item active unless told otherwise.
/// </summary>
public record UpsertCateringHireItemDto(
    int Id, string Code, string Name, string? NameLocal, string? Category,
    decimal OwnedQty, decimal ReplacementCost, bool IsActive = true);
