/*
 * Immutable positional records carry catering staff details and per-event profit figures; they
 * hold data only and compute nothing themselves.
 */
namespace RetailPOS.Application.DTOs;

public record CateringStaffDto(
    int Id,
    string Code,
    string Name,
    string? Role,
    string? Phone,
    decimal DailyWage,
    string? Notes,
    bool IsActive,
    decimal UnpaidWages);

/// <summary>
/// Unlike the read record, this has no UnpaidWages, and IsActive defaults to true when omitted.
/// </summary>
public record UpsertCateringStaffDto(
    int Id,
    string Code,
    string Name,
    string? Role,
    string? Phone,
    decimal DailyWage,
    string? Notes,
    bool IsActive = true);

/// <summary>
/// Every cost, profit and margin value arrives precomputed; this record does no arithmetic.
/// </summary>
public record CateringProfitDto(
    int EventId,
    string EventNo,
    decimal Income,
    decimal IngredientCost,
    bool IngredientsAreActual,
    decimal StaffCost,
    decimal VendorCost,
    decimal BreakageLoss,
    decimal TotalCost,
    decimal Profit,
    decimal MarginPct,
    int Guests,
    decimal ProfitPerGuest);
