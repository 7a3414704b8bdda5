/*
 * Immutable records for catering staff data: one staff assignment on an event, a wage still owed,
 * and a wage payment. Records compare by value, so two instances with equal fields are equal.
 */
namespace RetailPOS.Application.DTOs;

public record CateringEventStaffDto(
    int Id,
    int StaffId,
    string Name,
    string Role,
    string? Phone,
    decimal Wage,
    bool IsPaid,
    string? PaymentNo,
    string? Notes);

/// <summary>
/// Combines assignment, staff and event fields in one flat record.
/// </summary>
public record CateringUnpaidWageDto(
    int AssignmentId,
    int StaffId,
    string StaffName,
    int EventId,
    string EventNo,
    string EventTitle,
    DateTime EventDate,
    string? Role,
    decimal Wage);

/// <summary>
/// Events is a count, not a list of the events.
/// </summary>
public record CateringWagePaymentDto(
    int Id,
    string PaymentNo,
    int StaffId,
    string StaffName,
    decimal Amount,
    string? PaymentMode,
    DateTime PaidAt,
    int Events,
    string? Notes);
