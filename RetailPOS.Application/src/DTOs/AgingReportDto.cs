/*
 * Immutable aging report: dated lines plus one grand total, passed together.
 */
namespace RetailPOS.Application.DTOs;

public record AgingReportDto(DateTime AsOfDate, IReadOnlyList<AgingLineDto> Lines, decimal GrandTotal);
