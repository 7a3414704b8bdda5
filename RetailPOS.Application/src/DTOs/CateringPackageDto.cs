/*
 * Package data comes in two shapes: a read shape with nested dish details and per-head figures,
 * and a write shape that refers to dishes by id only.
 */
namespace RetailPOS.Application.DTOs;

public record CateringPackageDishDto(int DishId, string DishName, string DishNameLocal, string Category, bool IsLiveStation);

public record CateringPackageDto(
    int Id,
    string Code,
    string Name,
    string NameLocal,
    string PricingUnit,
    int PersonsPerUnit,
    decimal Price,
    int MinGuests,
    string? Description,
    bool IsActive,
    IReadOnlyList<CateringPackageDishDto> Dishes,
    decimal CostPerHead,
    decimal PricePerHead);

/// <summary>
/// Dishes are listed only as ids, and the per-head cost and price are absent, so callers send no
/// derived figures.
/// </summary>
public record UpsertCateringPackageDto(
    int Id,
    string Code,
    string Name,
    string NameLocal,
    string PricingUnit,
    int PersonsPerUnit,
    decimal Price,
    int MinGuests,
    string? Description,
    bool IsActive,
    IReadOnlyList<int> DishIds);
