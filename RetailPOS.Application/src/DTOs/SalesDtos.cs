/*
 * Two immutable records carry input for replacing a nozzle's meter and for recording a counter
 * sale; the trailing parameters have defaults, so callers may leave them out.
 */
namespace RetailPOS.Application.DTOs;

public record ReplaceMeterDto(
    int    NozzleId,
    decimal OldMeterFinal,   // old nozzle's final reading
    decimal NewMeterStart,   // new nozzle's starting reading
    string?  Notes           = null,
    DateTime? ReplacedAt     = null);

/// <summary>
/// Liters and Amount are both nullable, so a sale can be described by either one; the record itself
/// requires neither.
/// </summary>
public record CreateCounterSaleDto(
    int      ShiftSessionId,
    int      ProductId,
    decimal? Liters,
    decimal? Amount,
    string   PaymentMode,
    int      UserId,
    int?     MoneyAccountId       = null,
    string?  LoyaltyPhone         = null,
    int      RedeemPoints         = 0,
    DateTime? SoldAt              = null,
    string?   PaymentReference    = null);
