/*
 * Output shape of a review, giving the reviewer by name rather than user id.
 */
namespace RetailPOS.Application.DTOs;

public record EmployeePerformanceReviewDto(
    int Id,
    int EmployeeId,
    string EmployeeName,
    DateTime ReviewDate,
    string ReviewerName,
    int Rating,
    string? Comments);
