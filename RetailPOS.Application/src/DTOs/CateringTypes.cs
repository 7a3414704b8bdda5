namespace RetailPOS.Application.DTOs;

// Catering Management DTOs — dishes (recipes) with per-dish ingredients
// (quantity needed for the recipe's base guest count) and cost per head.

/// <summary>A catering ingredient as part of a dish recipe — product + recipe quantity.</summary>
public record CateringIngredientDto(
    int ProductId,
    string ProductCode,
    string ProductName,
    string UnitName,
    decimal Quantity,
    decimal CostPrice,
    string Notes);

/// <summary>Ingredient line as submitted when saving a dish (product + recipe quantity).</summary>
public record CateringIngredientInputDto(int ProductId, decimal Quantity, string? Notes = null);

/// <summary>A catering dish (recipe) with its ingredient list and cost per head.</summary>
public record CateringDishDto(
    int Id,
    string Code,
    string Name,
    string NameLocal,
    string Category,
    int RecipeForGuests,
    decimal ExtraPricePerHead,
    bool IsLiveStation,
    string Notes,
    bool IsActive,
    IReadOnlyList<CateringIngredientDto> Ingredients,
    decimal CostPerHead);

/// <summary>Create/update a catering dish recipe.</summary>
public record UpsertCateringDishDto(
    int Id,
    string? Code,
    string Name,
    string NameLocal,
    string Category,
    int RecipeForGuests,
    decimal ExtraPricePerHead,
    bool IsLiveStation,
    string? Notes,
    bool IsActive,
    IReadOnlyList<CateringIngredientInputDto> Ingredients);
