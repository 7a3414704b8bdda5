namespace RetailPOS.Application.DTOs;

/// <summary>
/// Variance is carried as given, not recomputed here; by the field names it is Counted minus
/// Expected, so Expected 500 and Counted 480 gives -20. ClosedAt stays null while the shift is
/// still open.
/// </summary>
public record ShiftVarianceToPostDto(
    int    ShiftSessionId, int    UserId,  string AttendantName,
    DateTime OpenedAt, DateTime? ClosedAt,
    decimal Expected, decimal Counted, decimal Variance);

/// <summary>
/// A recovery or a write-off for an attendant. Kind: "Recovered" | "WrittenOff".
/// </summary>
public record AttendantSettlementDto(
    int       UserId,
    string    Kind,
    decimal   Amount,
    string    PaymentMode    = "Cash",
    int?      MoneyAccountId = null,
    string?   Notes          = null,
    DateTime? Date           = null);

/// <summary>
/// Balance is supplied by the producer and is not derived from the other totals inside this record.
/// </summary>
public record AttendantBalanceDto(
    int UserId, string AttendantName,
    decimal TotalShort, decimal TotalExcess, decimal Recovered, decimal WrittenOff,
    decimal Balance, int ShiftsShort);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// Meter swap for a nozzle whose pump counter is faulty: the old meter's final reading
/// and the replacement meter's starting reading.
public record ReplaceMeterDto(
    int     NozzleId,
    decimal OldMeterFinal,   // reading on the pump when the old meter is removed / stops
    decimal NewMeterStart,   // reading on the replacement meter — its zeroing point
    string? Notes = null);
#endif
