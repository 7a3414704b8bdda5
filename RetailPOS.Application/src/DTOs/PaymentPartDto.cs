/*
 * Immutable record for one payment part; reference and money account id default to null.
 */
namespace RetailPOS.Application.DTOs;
public record PaymentPartDto(
    string Mode,
    decimal Amount,
    string? Reference = null,
    int? MoneyAccountId = null
);
