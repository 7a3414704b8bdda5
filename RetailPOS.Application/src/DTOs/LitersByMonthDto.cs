/*
 * Pairs a month and product name with this-year, last-year and change values.
 */
namespace RetailPOS.Application.DTOs;

public record LitersByMonthDto(
    int Month,
    string ProductName,
    decimal ThisYear,
    decimal LastYear,
    decimal ChangePct);
