/*
 * Immutable records for listing shop stock and recording shop sales, where one sale groups its
 * lines under a single shift session.
 */
namespace RetailPOS.Application.DTOs;

public record ShopProductDto(
    int       ProductId,
    string    Name,
    string    Category,
    decimal   Price,
    decimal   Stock,
    decimal   StockValue,
    int       UnitId);

/// <summary>
/// One sale line; quantity is a decimal, so fractional amounts can be recorded.
/// </summary>
public record ShopSaleLineDto(int ProductId, decimal Qty, decimal UnitPrice);

public record ShopSaleDto(
    int                       ShiftSessionId,
    IReadOnlyList<ShopSaleLineDto> Lines,
    string                    PaymentMode,
    int                       UserId,
    int?                      MoneyAccountId = null,
    string?                   Notes          = null);
