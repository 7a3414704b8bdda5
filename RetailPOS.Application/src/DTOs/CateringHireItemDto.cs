/*
 * Immutable record holding one catering hire item's identity, names, quantities, replacement cost
 * and active flag.
 */
namespace RetailPOS.Application.DTOs;

public record CateringHireItemDto(
    int Id,
    string Code,
    string Name,
    string? NameLocal,
    string? Category,
    decimal OwnedQty,
    decimal ReplacementCost,
    bool IsActive,
    decimal OutNow);
