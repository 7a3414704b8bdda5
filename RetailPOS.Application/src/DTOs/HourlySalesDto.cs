/*
 * Groups an hour number with its count, amount and percent values.
 */
namespace RetailPOS.Application.DTOs;

public record HourlySalesDto(
    int Hour,
    int Count,
    decimal Amount,
    decimal Percent);
