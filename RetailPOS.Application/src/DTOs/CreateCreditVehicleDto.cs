/*
 * Carries the input for registering a credit vehicle under a customer id.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// The three limits, weekly limit and tag code default to null when omitted.
/// </summary>
public record CreateCreditVehicleDto(
    int CustomerId,
    string PlateNumber,
    string VehicleType,
    bool IsActive,
    decimal? DailyLimitLiters = null,
    decimal? MonthlyLimitLiters = null,
    decimal? MonthlyLimitAmount = null,
    decimal? WeeklyLimitLiters = null,
    string? TagCode = null);
