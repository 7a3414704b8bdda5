/*
 * Carries the input for recording an employee's rating, reviewer and comments.
 */
namespace RetailPOS.Application.DTOs;

public record CreatePerformanceReviewDto(
    int EmployeeId,
    DateTime ReviewDate,
    int ReviewerUserId,
    int Rating,
    string? Comments);
