/*
 * Immutable positional records carrying payroll data: a per-employee salary breakdown, a request
 * to post a month's salaries for chosen users, and per-employee shift and attendance totals.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// Being a record, two lines are equal only when every listed field matches, Posted included.
/// </summary>
public record SalaryLineDto(int UserId, string FullName, decimal Basic, int PresentDays,
    int AbsentDays, int UnpaidLeaveDays, decimal LeaveDeduction,
    decimal OvertimeHours, decimal Overtime, decimal LitersSold, decimal Commission,
    decimal ShortageDue, decimal AdvanceDue, decimal LoanInstalment, decimal Gross, decimal Deductions, decimal Net, bool Posted);

/// <summary>
/// PaymentMode defaults to "Cash" and MoneyAccountId to null when omitted.
/// </summary>
public record PostSalariesDto(int Year, int Month, IReadOnlyList<int> UserIds,
    bool DeductShortages, bool DeductAdvances, bool DeductLoans,
    string PaymentMode = "Cash", int? MoneyAccountId = null);

public record StaffPerformanceDto(int UserId, string FullName, int Shifts, decimal Liters,
    decimal Sales, decimal Short, decimal Over, int DaysPresent, int DaysAbsent);
