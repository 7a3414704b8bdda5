/*
 * Immutable record holding one gender and age band's normal and critical limits for a lab test.
 */
namespace RetailPOS.Application.DTOs;

public record LabRangeDto(
    string Gender,
    decimal AgeFromYears,
    decimal? AgeToYears,
    decimal? LowNormal,
    decimal? HighNormal,
    decimal? CriticalLow,
    decimal? CriticalHigh,
    string NormalText,
    string Note);
