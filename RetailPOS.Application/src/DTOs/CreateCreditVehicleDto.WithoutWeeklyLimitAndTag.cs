/*
 * Immutable input for registering a customer's vehicle; any limit left out defaults to null.
 */
namespace RetailPOS.Application.DTOs;

public record CreateCreditVehicleDto(
    int CustomerId,
    string PlateNumber,
    string VehicleType,
    bool IsActive,
    decimal? DailyLimitLiters = null,
    decimal? MonthlyLimitLiters = null,
    decimal? MonthlyLimitAmount = null);
