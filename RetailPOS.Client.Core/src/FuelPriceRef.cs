namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of a fuel product with its current price.
/// </summary>
public record FuelPriceRef(int ProductId, decimal CurrentPrice);
