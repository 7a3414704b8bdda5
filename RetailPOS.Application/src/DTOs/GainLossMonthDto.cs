/*
 * Immutable record of one product's month, with liters sold, gain/loss liters and a percent.
 */
namespace RetailPOS.Application.DTOs;

public record GainLossMonthDto(int Year, int Month, string ProductName,
    decimal SoldLiters, decimal GainLossLiters, decimal Percent);
