/*
 * Positional record for a currency with its code, symbol and decimal places.
 */
namespace RetailPOS.Application.DTOs;

public record CurrencyDto(int Id, string Code, string Name, string Symbol, int DecimalPlaces, bool IsActive);
