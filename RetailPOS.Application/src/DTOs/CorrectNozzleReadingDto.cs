/*
 * Carries a corrected opening and optional closing reading for one reading.
 */
namespace RetailPOS.Application.DTOs;

public record CorrectNozzleReadingDto(
    int ReadingId,
    decimal OpeningReading,
    decimal? ClosingReading,
    int UserId,
    string? Reason = null,
    decimal? TestLiters = null);
