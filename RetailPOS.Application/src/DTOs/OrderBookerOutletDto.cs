/*
 * Holds an outlet's id, code, name, optional address, credit limit and current balance as one
 * record.
 */
namespace RetailPOS.Application.DTOs;

public record OrderBookerOutletDto(
    int Id,
    string Code,
    string Name,
    string? Address,
    decimal CreditLimit,
    decimal CurrentBalance);
