/*
 * Immutable positional records carrying expense budget, recurring expense, staff pay, attendance
 * and roster rows to views; equal field values make two instances compare equal.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

public record ExpenseBudgetDto(int CategoryId, string CategoryName, decimal Budget, decimal Actual,
                               decimal Left, bool Over);

public record RecurringExpenseDto(int ExpenseId, string Category, string PaidTo, decimal Amount,
                                  string Rule, DateTime? NextDueDate);

/// <summary>
/// Phone and DeviceNo default to null, so callers may omit them.
/// </summary>
public record StaffSetupDto(int UserId, string FullName, string RoleName, decimal BasicSalary,
                            decimal OvertimeRatePerHour, decimal CommissionPerLiter, decimal StandardHours,
                            string? Phone = null, string? DeviceNo = null);

public record AttendanceRowDto(int UserId, string FullName, string Status, string InTime,
                               string OutTime, decimal Hours, string Shift);

/// <summary>
/// The record sets no length for Days.
/// </summary>
public record RosterRowDto(int UserId, string FullName, IReadOnlyList<string> Days);
