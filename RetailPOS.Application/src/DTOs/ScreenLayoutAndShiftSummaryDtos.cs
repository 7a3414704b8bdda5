/*
 * Immutable records carrying screen layout JSON, shift cash totals, shift history rows and
 * per-attendant variance figures; only the layout record computes anything.
 */
namespace RetailPOS.Application.DTOs;

public record ScreenLayoutSetDto(
    string ShopJson,
    string TerminalJson,
    DateTime? ShopSavedAt,
    DateTime? TerminalSavedAt)
{
    /// <summary>
    /// The terminal layout overrides the shop layout; when TerminalJson is null the shop layout is
    /// used instead.
    /// </summary>
    public string EffectiveJson => TerminalJson ?? ShopJson;
}

/// <summary>
/// ExpectedClosingCash is stored as supplied, not derived from the other amounts; the last three
/// parameters have defaults, so callers may omit them.
/// </summary>
public record ShiftSummaryDto(
    int ShiftSessionId,
    DateTime OpenedAt,
    decimal OpeningCash,
    decimal CashSales,
    decimal CashPurchasesOut,
    decimal CashExpensesOut,
    decimal ExpectedClosingCash,
    decimal CashDropsOut = 0m,
    int? OpenedByUserId = null,
    string? OpenedByName = null);

public record ShiftHistoryItemDto(
    int Id,
    string TerminalName,
    string UserFullName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningCash,
    decimal? ClosingCashExpected,
    decimal? ClosingCashCounted,
    decimal? CashVariance,
    string Status,
    string? ClosedByUserName = null);

/// <summary>One attendant's row in the accountability report.</summary>
public record AttendantAccountabilityRowDto(
    int UserId,
    string UserName,
    int ShiftsWorked,
    decimal TotalLitersDispensed,
    decimal NetCashVariance,
    decimal TotalAbsoluteCashVariance,
    decimal WorstSingleShiftVariance,
    DateTime? WorstShiftDate);
