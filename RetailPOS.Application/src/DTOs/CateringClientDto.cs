/*
 * Immutable record carrying a catering client's identity, contact details and balance.
 */
namespace RetailPOS.Application.DTOs;

public record CateringClientDto(int Id, string Code, string Name, string? Phone, string? Address, decimal Balance);
