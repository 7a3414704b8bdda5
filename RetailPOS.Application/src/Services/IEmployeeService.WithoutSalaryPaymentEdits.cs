using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Employee master, attendance, salary, appraisals and loans (HR).</summary>
public interface IEmployeeService
{
    // ── Employees ──
    Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default);
    /// <summary>
    /// The same DTO serves create and update, so both follow the same field rules.
    /// </summary>
    Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default);
    Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default);
    /// <summary>
    /// Check DescribeOpenActivityForEmployeeAsync first; it returns null when nothing is left open.
    /// </summary>
    Task DeleteEmployeeAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Human-readable description of an employee's still-open activity records,
    /// or null when nothing is open.
    /// </summary>
    Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default);

    // ── Attendance ──
    /// <summary>Record one employee's attendance for a date.</summary>
    Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default);
    /// <summary>
    /// One date only; use the summary call for a range.
    /// </summary>
    Task<IReadOnlyList<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default);
    /// <summary>
    /// Aggregated per employee over the range, not one row per day.
    /// </summary>
    Task<IReadOnlyList<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    // ── Salary ──
    /// <summary>Compute salary for the month.</summary>
    Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default);
    /// <summary>
    /// Both period filters are optional; a null value leaves that filter off.
    /// </summary>
    Task<IReadOnlyList<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null, CancellationToken ct = default);
    /// <summary>
    /// Pays a salary row that GenerateSalaryAsync has already created; it takes the row's id, not
    /// the employee's.
    /// </summary>
    Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default);

    // ── Performance reviews ──
    Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default);
    /// <summary>
    /// Lists one employee's reviews only.
    /// </summary>
    Task<IReadOnlyList<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default);

    // ── Loans ──
    /// <summary>Loan disbursement.</summary>
    Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default);
    /// <summary>
    /// A null employeeId lists loans for every employee.
    /// </summary>
    Task<IReadOnlyList<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default);
    /// <summary>Loan recovery.</summary>
    Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Repayments recorded against one loan through RecordLoanRepaymentAsync.
    /// </summary>
    Task<IReadOnlyList<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default);
}
