/*
 * Client contract for employees and their attendance, salary, performance reviews and loans.
 * Salary rows are produced by GenerateSalaryAsync and afterwards paid, edited, undone or deleted
 * through their salaryPaymentId. Loans receive repayments keyed by loanId, and attendance is read
 * either for a single date or summarised over a range.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for the Employee + Attendance + Salary + Loan module.
/// </summary>
public interface IEmployeeApiClient
{
    Task<List<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default);
    Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default);
    Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default);
    Task DeleteEmployeeAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns string? rather than a bool, so a caller gets either null or text it can show about
    /// the employee.
    /// </summary>
    Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default);

    // ── Attendance ──
    Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default);
    /// <summary>
    /// Attendance is listed for one date; the summary call below covers a fromDate/toDate range
    /// instead.
    /// </summary>
    Task<List<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default);
    Task<List<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    // ── Salary ──
    Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default);
    /// <summary>
    /// Both period parts default to null, so a call may give a year, a month, both or neither.
    /// </summary>
    Task<List<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null,
        CancellationToken ct = default);
    /// <summary>
    /// Payment is keyed by the salary payment id that comes with the listed salary rows, not by the
    /// employee.
    /// </summary>
    Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default);

    // ── Performance reviews ──
    Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default);
    /// <summary>
    /// Reviews are listed per employee, and create returns an int.
    /// </summary>
    Task<List<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default);

    // ── Loans ──
    Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default);
    /// <summary>
    /// employeeId defaults to null, so loans can be requested without naming an employee.
    /// </summary>
    Task<List<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default);
    Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default);
    Task<List<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default);
    /// <summary>
    /// Takes the same PaySalaryDto as PaySalaryAsync, so a pay form's data can serve both calls.
    /// The undo and delete calls below need only the id.
    /// </summary>
    Task UpdateSalaryPaymentAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default);
    Task UndoSalaryPaymentAsync(int salaryPaymentId, CancellationToken ct = default);
    Task DeleteSalaryAsync(int salaryPaymentId, CancellationToken ct = default);
}
