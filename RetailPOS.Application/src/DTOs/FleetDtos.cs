/*
 * Declares immutable positional records, compared by value, that carry a fleet customer's aged
 * collection figures, a receipt paired with a discount, and a fuel coupon's details.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// One customer's collection position.
/// </summary>
public record FleetCollectionDto(
    int      CustomerId,
    string   Name,
    string?  Phone,
    decimal  Balance,
    decimal  UnsettledSlips,
    decimal  Current,
    decimal  Days31To60,
    decimal  Days61To90,
    decimal  Over90,
    decimal  Overdue,
    decimal  CreditLimit,
    bool     PrepaidOnly,
    decimal? DepositLeft,
    DateTime? LastReminder);

/// <summary>A receipt combined with a discount.</summary>
public record ReceiveWithDiscountDto(
    int     CustomerId,
    decimal Amount,
    decimal Discount,
    string  PaymentMode,
    int?    MoneyAccountId,
    string? Reference,
    int?    TerminalId = null);

/// <summary>
/// Holds one fuel coupon with Value and Balance as separate amounts; CustomerId, CustomerName and
/// ExpiresOn are nullable, so a coupon can exist with no customer or expiry set.
/// </summary>
public record FuelCouponDto(
    int Id, string Code, int? CustomerId, string? CustomerName,
    decimal Value, decimal Balance, DateTime IssuedOn, DateTime? ExpiresOn,
    bool IsBlocked, string? Notes);
