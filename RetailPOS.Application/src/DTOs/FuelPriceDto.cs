namespace RetailPOS.Application.DTOs;

/// <summary>
/// Request to set a product's price per litre starting at EffectiveFrom.
/// </summary>
public record SetFuelPriceDto(int ProductId, decimal PricePerLiter, DateTime EffectiveFrom);

public record FuelPriceDto(int Id, int ProductId, string ProductName, decimal PricePerLiter, DateTime EffectiveFrom);

/// <summary>Correction of a price already set: its per-litre price and the time it starts.</summary>
public record UpdateFuelPriceDto(int Id, decimal PricePerLiter, DateTime EffectiveFrom);
