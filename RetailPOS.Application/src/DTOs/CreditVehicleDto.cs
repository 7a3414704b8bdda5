/*
 * Immutable record holding a credit vehicle's identity, its owning customer and optional limits.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Limit and tag parameters default to null, so callers can leave them out.
/// </summary>
public record CreditVehicleDto(
    int Id, int VehicleCode, int CustomerId, string CustomerName,
    string PlateNumber, string VehicleType, bool IsActive,
    decimal? DailyLimitLiters = null, decimal? MonthlyLimitLiters = null, decimal? MonthlyLimitAmount = null,
    decimal? WeeklyLimitLiters = null, string? TagCode = null);
