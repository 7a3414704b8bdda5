/*
 * Declares immutable positional records that carry employee details and daily attendance entries,
 * in and out, as plain data with no behaviour.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Nullable warehouse and user ids travel with their display names; the two role flags default to
/// false, so callers may omit them.
/// </summary>
public record EmployeeDto(
    int Id,
    string Code,
    string FullName,
    string? Phone,
    string? CnicNo,
    string? Address,
    string? Designation,
    string? Department,
    DateTime DateOfJoining,
    DateTime? DateOfLeaving,
    decimal BasicSalary,
    int? WarehouseId,
    string? WarehouseName,
    int? UserId,
    string? UserFullName,
    bool IsActive,
    bool IsDeliveryDriver = false,
    bool IsOrderBooker = false
);

/// <summary>
/// Status is free text, and check-in and check-out times are optional.
/// </summary>
public record MarkAttendanceDto(
    int EmployeeId,
    DateTime AttendanceDate,
    string Status,
    DateTime? CheckInTime,
    DateTime? CheckOutTime,
    string? Notes
);

/// <summary>
/// Adds the record's own Id and the employee's name to the marking fields.
/// </summary>
public record EmployeeAttendanceDto(
    int Id,
    int EmployeeId,
    string EmployeeName,
    DateTime AttendanceDate,
    string Status,
    DateTime? CheckInTime,
    DateTime? CheckOutTime,
    string? Notes
);
