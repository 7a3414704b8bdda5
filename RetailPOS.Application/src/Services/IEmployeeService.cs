using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Employee master CRUD + salaried staff administration.
/// </summary>
public interface IEmployeeService
{
    /// <summary>Returns every non-deleted employee.</summary>
    Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the new employee's id. UpdateEmployeeAsync reuses CreateEmployeeDto, so one form can
    /// serve both create and edit.
    /// </summary>
    Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing employee.
    /// </summary>
    Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default);

    /// <summary>Deletes the employee by Id.</summary>
    Task DeleteEmployeeAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Null when the employee may be deleted, else the reason naming what blocks it.
    /// </summary>
    Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default);

    /// <summary>Saves or updates the (Employee, Date) attendance row.</summary>
    Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default);

    /// <summary>Returns attendance rows for the given date.</summary>
    Task<IReadOnlyList<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default);

    /// <summary>Returns the attendance summary over [fromDate, toDate].</summary>
    Task<IReadOnlyList<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Builds and persists one salary record.</summary>
    Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default);

    /// <summary>Returns salary records, optionally filtered to a specific period.</summary>
    Task<IReadOnlyList<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null, CancellationToken ct = default);

    /// <summary>Marks a pending salary paid.</summary>
    Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default);

    /// <summary>Updates a salary record in place.</summary>
    Task UpdateSalaryPaymentAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default);

    /// <summary>Reverses a paid salary payout.</summary>
    Task UndoSalaryPaymentAsync(int salaryPaymentId, CancellationToken ct = default);

    /// <summary>Deletes a salary record.</summary>
    Task DeleteSalaryAsync(int salaryPaymentId, CancellationToken ct = default);

    /// <summary>
    /// Returns the new review's id. Reviews are read back per employee only.
    /// </summary>
    Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default);
    /// <summary>
    /// Lists one employee's reviews; no method here lists reviews across all employees.
    /// </summary>
    Task<IReadOnlyList<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default);

    /// <summary>
    /// Returns the new loan id, which RecordLoanRepaymentAsync and GetLoanRepaymentsAsync take.
    /// </summary>
    Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default);

    /// <summary>Optionally filtered to one employee; pass null for all loans.</summary>
    Task<IReadOnlyList<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default);

    /// <summary>
    /// Records one repayment against a loan by its id. The loan's repayments are listed by
    /// GetLoanRepaymentsAsync.
    /// </summary>
    Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns only this loan's repayments. Loans themselves come from GetLoansAsync.
    /// </summary>
    Task<IReadOnlyList<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default);
}
