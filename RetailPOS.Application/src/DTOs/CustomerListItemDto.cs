/*
 * Positional record for one customer list row; only Phone may be null.
 */
namespace RetailPOS.Application.DTOs;

public record CustomerListItemDto(
    int Id, string Code, string Name, string? Phone, string CustomerType,
    decimal CreditLimit, decimal CurrentBalance, bool IsActive);
