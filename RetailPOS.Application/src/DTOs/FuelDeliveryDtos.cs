/*
 * Immutable records that carry the id, name and a few extra fields for drivers, fuel products,
 * parties and warehouses.
 */
namespace RetailPOS.Application.DTOs;

public record FuelDriverOptionDto(int Id, string Name, string? Phone, bool IsDeliveryDriver);
/// <summary>
/// PricesIncludeVat is false when a caller omits it.
/// </summary>
public record FuelProductOptionDto(int Id, string Code, string Name, decimal SalePrice, decimal CostPrice, decimal TaxPct,
    bool PricesIncludeVat = false);
public record FuelPartyOptionDto(int Id, string Code, string Name);
public record FuelWarehouseOptionDto(int Id, string Name);
