/*
 * Immutable record with a shift session's day-sheet figures; CashDifference is nullable, so it may
 * be null, and Warnings holds messages as strings.
 */
namespace RetailPOS.Application.DTOs;

public record DaySheetResultDto(
    int                         ShiftSessionId,
    decimal                     LitersSold,
    decimal                     SalesAmount,
    decimal                     ExpectedCash,
    decimal?                    CashDifference,
    IReadOnlyList<string>       Warnings
);
