/*
 * Implements the employee API client contract by calling the employee application service in the
 * same process instead of over a network. Most methods forward their arguments and cancellation
 * token unchanged and return the service's own task. Methods that return lists await the service
 * and copy its sequence into a new List, as the interface requires. PaySalaryAsync is the only
 * method that reads the user session, which it uses to supply a terminal id the caller left unset.
 * No method catches exceptions, so service failures reach the caller as they are.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectEmployeeApiClient : IEmployeeApiClient
{
    /// <summary>
    /// Holds the employee, attendance, salary, review and loan logic, and every method of this
    /// class delegates to it.
    /// </summary>
    private readonly IEmployeeService _service;
    /// <summary>
    /// Read only by PaySalaryAsync, as the fallback source of the terminal id.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectEmployeeApiClient(IEmployeeService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default)
    {
        // Awaiting first and then calling ToList gives the caller a new, mutable List that it can
        // change without affecting the collection the service returned; the other list methods
        // below follow the same pattern.
        var result = await _service.GetEmployeesAsync(ct);
        return result.ToList();
    }

    public Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default)
        => _service.CreateEmployeeAsync(dto, ct);

    public Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default)
        => _service.UpdateEmployeeAsync(id, dto, ct);

    public Task DeleteEmployeeAsync(int id, CancellationToken ct = default)
        => _service.DeleteEmployeeAsync(id, ct);

    /// <summary>
    /// Whatever the service returns, null or a description, is handed back unchanged; this layer
    /// does not interpret it.
    /// </summary>
    public Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default)
        => _service.DescribeOpenActivityForEmployeeAsync(employeeId, ct);

    public Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default)
        => _service.MarkAttendanceAsync(dto, ct);

    public async Task<List<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default)
    {
        var result = await _service.GetAttendanceAsync(date, ct);
        return result.ToList();
    }

    public async Task<List<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var result = await _service.GetAttendanceSummaryAsync(fromDate, toDate, ct);
        return result.ToList();
    }

    public Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default)
        => _service.GenerateSalaryAsync(dto, ct);

    public async Task<List<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null, CancellationToken ct = default)
    {
        // Either period filter left at its default is forwarded as null, not replaced with the
        // current year or month.
        var result = await _service.GetSalaryPaymentsAsync(periodYear, periodMonth, ct);
        return result.ToList();
    }

    /// <summary>
    /// The with-expression always builds a copy, so the caller's dto is never changed. A TerminalId
    /// the caller already set, such as 7, is kept, and only a null one is replaced by the session's
    /// TerminalId. dto must not be null, because the copy is made before the service is called.
    /// </summary>
    public Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default)
        => _service.PaySalaryAsync(salaryPaymentId, dto with { TerminalId = dto.TerminalId ?? _session.TerminalId }, ct);

    public Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default)
        => _service.CreatePerformanceReviewAsync(dto, ct);

    public async Task<List<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default)
    {
        var result = await _service.GetPerformanceReviewsAsync(employeeId, ct);
        return result.ToList();
    }

    public Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default)
        => _service.CreateLoanAsync(dto, ct);

    public async Task<List<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default)
    {
        // A null employeeId is forwarded as null rather than being turned into a filter here.
        var result = await _service.GetLoansAsync(employeeId, ct);
        return result.ToList();
    }

    public Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default)
        => _service.RecordLoanRepaymentAsync(loanId, dto, ct);

    public async Task<List<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default)
    {
        var result = await _service.GetLoanRepaymentsAsync(loanId, ct);
        return result.ToList();
    }

    /// <summary>
    /// Although it takes the same PaySalaryDto as PaySalaryAsync, this method passes dto on as
    /// given, with no fallback to the session terminal id.
    /// </summary>
    public Task UpdateSalaryPaymentAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default)
        => _service.UpdateSalaryPaymentAsync(salaryPaymentId, dto, ct);

    public Task UndoSalaryPaymentAsync(int salaryPaymentId, CancellationToken ct = default)
        => _service.UndoSalaryPaymentAsync(salaryPaymentId, ct);

    public Task DeleteSalaryAsync(int salaryPaymentId, CancellationToken ct = default)
        => _service.DeleteSalaryAsync(salaryPaymentId, ct);
}
