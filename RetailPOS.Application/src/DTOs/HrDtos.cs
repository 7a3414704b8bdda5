/*
 * Immutable records carry HR data: per-employee attendance day counts, a request to generate one
 * month's salary, the resulting salary payment with its attendance figures, and the details for
 * marking a payment paid.
 */
namespace RetailPOS.Application.DTOs;

public record AttendanceSummaryDto(int EmployeeId, string EmployeeName, int DaysPresent, int DaysAbsent, int DaysLeave, int DaysHalfDay, int DaysHoliday);

/// <summary>
/// LoanIdToDeduct defaults to null when callers omit it.
/// </summary>
public record GenerateSalaryDto(int EmployeeId, int PeriodYear, int PeriodMonth, decimal Allowances, decimal Deductions, string Notes, int? LoanIdToDeduct = null);

public record SalaryPaymentDto(
    int Id, int EmployeeId, string EmployeeName, int PeriodYear, int PeriodMonth,
    decimal BasicSalary, decimal Allowances, decimal Deductions, decimal NetSalary,
    int DaysPresent, int DaysAbsent, int DaysLeave,
    string Status, DateTime? PaidDate, string? PaymentMode, string? Notes);

/// <summary>
/// TerminalId and MoneyAccountId are optional and default to null.
/// </summary>
public record PaySalaryDto(string PaymentMode, DateTime PaidDate, int? TerminalId = null, int? MoneyAccountId = null);
