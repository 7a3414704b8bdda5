/*
 * Manages employee records, daily attendance, monthly payslips, performance reviews and employee
 * loans through one EF Core context. Each write method makes a single SaveChangesAsync call, so
 * its changes commit together. Payroll runs in two steps: GenerateSalaryAsync snapshots the basic
 * salary, counts the month's attendance and withholds at most one loan installment into a
 * Generated record. PaySalaryAsync later posts the journal entry and reduces the linked loan's
 * balance. After a loan is created, its balance moves only on a salary payment or a manual
 * repayment, and each movement adds a repayment row flagged by whether it came through payroll.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Employee payroll and management: employees, attendance, salaries, performance reviews and
/// employee loans. Paying a salary posts a balanced <see cref="JournalEntry"/>; employees are
/// soft-deleted.
/// </summary>
public class EmployeeService : IEmployeeService
{
    /// <summary>
    /// The one context every method reads and saves through; tracked entities loaded in a method
    /// are written by that method's own SaveChangesAsync call.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public EmployeeService(RetailPosDbContext db) => _db = db;

    // ---------- Employees ----------

    public async Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default) =>
        await _db.Employees.AsNoTracking().Include(e => e.Warehouse).Include(e => e.User)
            .OrderBy(e => e.FullName)
            .Select(e => new EmployeeDto(
                e.Id, e.Code, e.FullName, e.Phone, e.CnicNo, e.Address, e.Designation, e.Department,
                e.DateOfJoining, e.DateOfLeaving, e.BasicSalary,
                e.WarehouseId, e.Warehouse != null ? e.Warehouse.Name : null,
                e.UserId, e.User != null ? e.User.FullName : null,
                e.IsActive))
            .ToListAsync(ct);

    /// <summary>Shared Code/CNIC/phone/salary/date validation for create and edit. <paramref name="excludeId"/> is the employee being edited (so they can keep their own CNIC/phone).</summary>
    private async Task ValidateEmployeeAsync(CreateEmployeeDto dto, int? excludeId, CancellationToken ct)
    {
        // A null excludeId becomes 0, so on create the check covers every existing row whose Id
        // isn't 0; on edit the employee's own row is skipped. This check runs first, so a clashing
        // code is reported even when other fields are also invalid.
        if (await _db.Employees.AnyAsync(e => e.Code == dto.Code && e.Id != (excludeId ?? 0), ct))
        {
            throw new InvalidOperationException($"Employee code \"{dto.Code}\" is already in use.");
        }

        // Zero is refused as well as negatives, which keeps the salary base that payslips are
        // generated from positive.
        if (dto.BasicSalary <= 0)
        {
            throw new InvalidOperationException("Basic Salary must be greater than zero.");
        }

        // Blank or whitespace CNIC and phone values skip their uniqueness checks, so any number of
        // employees may leave them empty.
        if (!string.IsNullOrWhiteSpace(dto.CnicNo) &&
            await _db.Employees.AnyAsync(e => e.CnicNo == dto.CnicNo && e.Id != (excludeId ?? 0), ct))
        {
            throw new InvalidOperationException($"An employee with CNIC \"{dto.CnicNo}\" already exists.");
        }

        if (!string.IsNullOrWhiteSpace(dto.Phone) &&
            await _db.Employees.AnyAsync(e => e.Phone == dto.Phone && e.Id != (excludeId ?? 0), ct))
        {
            throw new InvalidOperationException($"An employee with phone \"{dto.Phone}\" already exists.");
        }

        // Only a leaving date strictly before the joining date fails; leaving on the joining day
        // itself passes.
        if (dto.DateOfLeaving is not null && dto.DateOfLeaving.Value < dto.DateOfJoining)
        {
            throw new InvalidOperationException("Date of Leaving cannot be before Date of Joining.");
        }
    }

    /// <summary>
    /// Validates, inserts and saves one employee, then returns the Id that SaveChangesAsync
    /// assigned. It does no demo-mode bookkeeping; the public wrapper adds that around it.
    /// </summary>
    private async Task<int> CreateEmployeeCoreAsync(CreateEmployeeDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Code))
        {
            // IgnoreQueryFilters bypasses any global query filters, so codes held by rows those
            // filters would hide still count when the next "E-" code is chosen. The code is filled
            // in before validation, so the generated value also goes through the duplicate check.
            dto = dto with { Code = await AutoCodes.NextAsync(_db.Employees.IgnoreQueryFilters().Select(e => e.Code), "E-", 4, ct) };
        }

        // Validation runs against the DTO with the filled-in code, and it throws before anything
        // is added to the context.
        await ValidateEmployeeAsync(dto, null, ct);

        var employee = new Employee
        {
            Code = dto.Code, FullName = dto.FullName, Phone = dto.Phone, CnicNo = dto.CnicNo,
            Address = dto.Address, Designation = dto.Designation, Department = dto.Department,
            DateOfJoining = dto.DateOfJoining, DateOfLeaving = dto.DateOfLeaving,
            BasicSalary = dto.BasicSalary, WarehouseId = dto.WarehouseId, UserId = dto.UserId,
            IsActive = dto.IsActive
        };

        _db.Employees.Add(employee);
        await _db.SaveChangesAsync(ct);

        return employee.Id;
    }

    public async Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default)
    {
        // Check runs before the insert and Record only after it returns, so an insert that throws
        // is never recorded.
        DemoMode.Check("Employees", 1);
        var id = await CreateEmployeeCoreAsync(dto, ct);
        DemoMode.Record("Employees", 1);
        return id;
    }

    /// <summary>
    /// Returns a message naming the terminals on which the employee's linked user still has an
    /// open shift, or null when there's no user link or no open shift.
    /// </summary>
    public async Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default)
    {
        // Projecting to UserId yields null both for an employee with no linked user and for an
        // unknown employee Id, and either case returns null.
        var userId = await _db.Employees.AsNoTracking().Where(e => e.Id == employeeId).Select(e => e.UserId).FirstOrDefaultAsync(ct);
        if (userId is null)
        {
            return null;
        }

        // Each open session adds one name, so a user with two open sessions on the same terminal
        // gets that name twice in the message; a session without a loaded terminal contributes the
        // text "a terminal".
        var terminals = await _db.ShiftSessions.Where(s => s.UserId == userId.Value && s.Status == ShiftSessionStatus.Open)
            .Include(s => s.Terminal).Select(s => s.Terminal != null ? s.Terminal.Name : "a terminal").ToListAsync(ct);
        return terminals.Count == 0 ? null : $"This employee has an open shift on {string.Join(", ", terminals)} that hasn't been closed yet.";
    }

    /// <summary>A blank code keeps the existing one. Deactivating the employee also deactivates the linked login account, unless that would leave no active administrator.</summary>
    public async Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default)
    {
        // Loaded with tracking so the property assignments below are saved; an unknown id throws
        // before validation.
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == id, ct)
            ?? throw new KeyNotFoundException($"Employee {id} not found.");

        if (string.IsNullOrWhiteSpace(dto.Code))
        {
            // Filling the blank code from the stored one lets the duplicate-code check in
            // validation pass, because the employee's own row is excluded by id.
            dto = dto with { Code = employee.Code };
        }

        await ValidateEmployeeAsync(dto, id, ct);

        // Computed before the properties are overwritten, because afterwards employee.IsActive
        // already holds the new value. Only an active-to-inactive change counts, so saving an
        // already inactive employee leaves the account alone.
        var deactivating = employee.IsActive && !dto.IsActive;

        employee.Code = dto.Code;
        employee.FullName = dto.FullName;
        employee.Phone = dto.Phone;
        employee.CnicNo = dto.CnicNo;
        employee.Address = dto.Address;
        employee.Designation = dto.Designation;
        employee.Department = dto.Department;
        employee.DateOfJoining = dto.DateOfJoining;
        employee.DateOfLeaving = dto.DateOfLeaving;
        employee.BasicSalary = dto.BasicSalary;
        employee.WarehouseId = dto.WarehouseId;
        // UserId is assigned before the deactivation block reads it, so the account considered
        // there is the one linked by this update.
        employee.UserId = dto.UserId;
        employee.IsActive = dto.IsActive;

        // Deactivating the employee also deactivates their login account, so they can no
        // longer log in. Soft only - the account still exists, and reactivating the
        // employee doesn't re-enable the account.
        if (deactivating && employee.UserId is { } userId)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
            if (user is not null && user.IsActive)
            {
                // A RoleId of 0 skips the admin check and is treated as safe to deactivate.
                // Otherwise the role's name is looked up and passed on, null when no role row
                // matches.
                var wouldLeaveNoAdmin = user.RoleId == 0
                    ? false
                    : await AdminGuard.WouldLeaveNoAdminAsync(_db, userId, (await _db.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == user.RoleId, ct))?.Name, ct);

                if (!wouldLeaveNoAdmin)
                {
                    user.IsActive = false;
                }
                // If deactivating this linked account would leave no active administrator,
                // the employee is still saved - only the login account stays active.
            }
        }

        // The employee changes and any change to the user account are written in this one save.
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteEmployeeAsync(int id, CancellationToken ct = default)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == id, ct)
            ?? throw new KeyNotFoundException($"Employee {id} not found.");

        // The row is only flagged, not removed, so its attendance, salary and loan rows keep their
        // employee. The linked login account is not touched here.
        employee.IsDeleted = true;

        await _db.SaveChangesAsync(ct);
    }

    // ---------- Attendance ----------

    public async Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default)
    {
        // Enum.Parse throws ArgumentException for a string that names no AttendanceStatus member,
        // so nothing is saved in that case.
        var status = Enum.Parse<AttendanceStatus>(dto.Status);
        // Any time component is dropped, so a mark made at 14:30 and one made at 09:00 on the same
        // day find the same row. That makes this an upsert with one row per employee per calendar
        // day.
        var dateOnly = dto.AttendanceDate.Date;

        var existing = await _db.EmployeeAttendances.FirstOrDefaultAsync(
            a => a.EmployeeId == dto.EmployeeId && a.AttendanceDate == dateOnly, ct);

        if (existing is not null)
        {
            // Re-marking overwrites every field, including setting check-in, check-out and notes
            // to null when the new DTO leaves them out.
            existing.Status = status;
            existing.CheckInTime = dto.CheckInTime;
            existing.CheckOutTime = dto.CheckOutTime;
            existing.Notes = dto.Notes;
        }
        else
        {
            _db.EmployeeAttendances.Add(new EmployeeAttendance
            {
                EmployeeId = dto.EmployeeId,
                AttendanceDate = dateOnly,
                Status = status,
                CheckInTime = dto.CheckInTime,
                CheckOutTime = dto.CheckOutTime,
                Notes = dto.Notes
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Every active employee for that day, with their current AttendanceStatus ("Unmarked" if no row exists yet).</summary>
    public async Task<IReadOnlyList<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default)
    {
        // Normalised to midnight to match how MarkAttendanceAsync stores AttendanceDate.
        var dateOnly = date.Date;

        // Only active employees are listed, so rows already marked for inactive employees on that
        // day are not returned.
        var employees = await _db.Employees.AsNoTracking().Where(e => e.IsActive).OrderBy(e => e.FullName).ToListAsync(ct);
        var existingAttendance = await _db.EmployeeAttendances.AsNoTracking().Where(a => a.AttendanceDate == dateOnly).ToListAsync(ct);

        return employees.Select(e =>
        {
            var att = existingAttendance.FirstOrDefault(x => x.EmployeeId == e.Id);

            // An unmarked employee gets Id 0 and null times, which lets callers tell a new mark
            // from an edit of an existing row.
            return new EmployeeAttendanceDto(att?.Id ?? 0, e.Id, e.FullName, dateOnly, att?.Status.ToString() ?? "Unmarked", att?.CheckInTime, att?.CheckOutTime, att?.Notes);
        }).ToList();
    }

    /// <summary>Per-employee rollup of attendance days over a chosen period - Present/Absent/Leave/Half Day/Late counts, one row per employee that had any attendance marked in the range.</summary>
    public async Task<IReadOnlyList<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The upper bound is midnight after toDate and is compared with "<". For example, a range
        // from the 1st to the 3rd covers every row from the 1st at midnight up to but not
        // including the 4th, so all of the last day is included.
        var toDateInclusive = toDate.Date.AddDays(1);

        // The date filter runs in the database; grouping and counting happen in memory over the
        // returned rows.
        var grouped = await _db.EmployeeAttendances.AsNoTracking().Include(a => a.Employee)
            .Where(a => a.AttendanceDate >= fromDate.Date && a.AttendanceDate < toDateInclusive)
            .ToListAsync(ct);

        // Grouping by Id as well as name keeps two employees with the same name in separate rows.
        // A status outside the five counted ones adds a row's presence but no count.
        return grouped
            .GroupBy(a => new { a.EmployeeId, EmployeeName = a.Employee.FullName })
            .Select(g => new AttendanceSummaryDto(
                g.Key.EmployeeId, g.Key.EmployeeName,
                g.Count(a => a.Status == AttendanceStatus.Present),
                g.Count(a => a.Status == AttendanceStatus.Absent),
                g.Count(a => a.Status == AttendanceStatus.Leave),
                g.Count(a => a.Status == AttendanceStatus.HalfDay),
                g.Count(a => a.Status == AttendanceStatus.Late)))
            .OrderBy(s => s.EmployeeName)
            .ToList();
    }

    /// <summary>
    /// At most one salary record per (employee, year, month) - a second attempt is refused
    /// up front with a readable message. Pulls the employee's period attendance to carry
    /// Present/Absent/Leave counts into the payslip, adds an optional loan installment to the
    /// deductions and computes Net = Basic + Allowances - Deductions. A negative Net is
    /// refused. The record is saved as Generated; <see cref="PaySalaryAsync"/> posts the payment.
    /// </summary>
    private async Task<int> GenerateSalaryCoreAsync(GenerateSalaryDto dto, CancellationToken ct = default)
    {
        // Checked before any other validation, so a duplicate period is reported first. The
        // duplicate check covers every status, so even a paid record blocks regeneration.
        if (await _db.SalaryPayments.AnyAsync(s => s.EmployeeId == dto.EmployeeId && s.PeriodYear == dto.PeriodYear && s.PeriodMonth == dto.PeriodMonth, ct))
        {
            throw new InvalidOperationException("A salary record for this employee and period already exists.");
        }

        if (dto.Allowances < 0 || dto.Deductions < 0)
        {
            throw new InvalidOperationException("Allowances and Deductions cannot be negative.");
        }

        // Loaded without tracking because only BasicSalary, IsActive and FullName are read; the
        // salary copies BasicSalary, so later salary edits don't change this payslip.
        var employee = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == dto.EmployeeId, ct)
            ?? throw new KeyNotFoundException($"Employee {dto.EmployeeId} not found.");

        if (!employee.IsActive)
        {
            throw new InvalidOperationException($"{employee.FullName} is not an active employee - reactivate them first if this salary is really needed.");
        }

        // The period spans from the 1st of the month up to, but not including, the 1st of the next
        // month. A PeriodMonth outside 1–12 makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        var periodStart = new DateTime(dto.PeriodYear, dto.PeriodMonth, 1);
        var periodEnd = periodStart.AddMonths(1);

        var attendance = await _db.EmployeeAttendances.AsNoTracking()
            .Where(a => a.EmployeeId == dto.EmployeeId && a.AttendanceDate >= periodStart && a.AttendanceDate < periodEnd)
            .ToListAsync(ct);

        var loanInstallment = 0m;
        EmployeeLoan? loan = null;

        if (dto.LoanIdToDeduct is not null)
        {
            // Matching on EmployeeId as well means a loan belonging to someone else is reported as
            // not found rather than deducted.
            loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == dto.LoanIdToDeduct.Value && l.EmployeeId == dto.EmployeeId, ct)
                ?? throw new KeyNotFoundException($"Loan {dto.LoanIdToDeduct.Value} not found for this employee.");

            if (loan.Status == LoanStatus.FullyRepaid)
            {
                throw new InvalidOperationException("This loan is already fully repaid.");
            }

            // The installment is capped at what remains: a monthly installment of 5000 against a
            // balance of 3000 withholds 3000. The loan itself isn't changed here; its balance
            // drops only when the salary is paid.
            loanInstallment = Math.Min(loan.MonthlyInstallment, loan.RemainingBalance);
        }

        var totalDeductions = dto.Deductions + loanInstallment;
        // For example, basic 50000, allowances 5000, deductions 2000 and installment 3000 give
        // 50000 - 5000 = 50000 - (2000 + 3000) + 5000 = 50000. A net of exactly zero is allowed.
        var net = employee.BasicSalary + dto.Allowances - totalDeductions;

        if (net < 0)
        {
            throw new InvalidOperationException($"Net salary would be negative ({net:N2}) - Deductions exceed Basic Salary plus Allowances. Check the amounts before generating this payslip.");
        }

        // Deductions stores the manual deductions plus the loan installment together, and only
        // Present, Absent and Leave days are carried; HalfDay and Late rows are counted in no
        // column.
        var salary = new SalaryPayment
        {
            EmployeeId = dto.EmployeeId,
            PeriodYear = dto.PeriodYear,
            PeriodMonth = dto.PeriodMonth,
            BasicSalary = employee.BasicSalary,
            Allowances = dto.Allowances,
            Deductions = totalDeductions,
            NetSalary = net,
            DaysPresent = attendance.Count(a => a.Status == AttendanceStatus.Present),
            DaysAbsent = attendance.Count(a => a.Status == AttendanceStatus.Absent),
            DaysLeave = attendance.Count(a => a.Status == AttendanceStatus.Leave),
            Status = SalaryPaymentStatus.Generated,
            Notes = dto.Notes,
            LinkedLoanId = dto.LoanIdToDeduct
        };

        _db.SalaryPayments.Add(salary);
        await _db.SaveChangesAsync(ct);

        return salary.Id;
    }

    public async Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default)
    {
        // Check runs before generation and Record only after it returns, so a refused payslip is
        // never recorded.
        DemoMode.Check("PayrollRuns", 1);
        var id = await GenerateSalaryCoreAsync(dto, ct);
        DemoMode.Record("PayrollRuns", 1);
        return id;
    }

    public async Task<IReadOnlyList<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null, CancellationToken ct = default)
    {
        var query = _db.SalaryPayments.AsNoTracking().Include(s => s.Employee).AsQueryable();

        // The filters combine: a month without a year matches that month in every year.
        if (periodYear is not null) query = query.Where(s => s.PeriodYear == periodYear.Value);
        if (periodMonth is not null) query = query.Where(s => s.PeriodMonth == periodMonth.Value);

        return await query
            .OrderByDescending(s => s.PeriodYear).ThenByDescending(s => s.PeriodMonth).ThenBy(s => s.Employee.FullName)
            .Select(s => new SalaryPaymentDto(
                s.Id, s.EmployeeId, s.Employee.FullName, s.PeriodYear, s.PeriodMonth,
                s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary,
                s.DaysPresent, s.DaysAbsent, s.DaysLeave, s.Status.ToString(),
                s.PaidDate, s.PaymentMode, s.Notes))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Pays a Generated salary - Dr 5200 Salary Expense / Cr Cash-or-Bank Net, one balanced
    /// <see cref="JournalEntry"/>. If the payslip carries a linked loan, one installment is
    /// recovered from it in the same commit and recorded as a payroll repayment. TerminalId is
    /// recorded as attribution only.
    /// </summary>
    public async Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default)
    {
        var salary = await _db.SalaryPayments.FirstOrDefaultAsync(s => s.Id == salaryPaymentId, ct)
            ?? throw new KeyNotFoundException($"Salary payment {salaryPaymentId} not found.");

        // Only Paid is refused here; a record in any other status goes ahead and is marked Paid
        // below.
        if (salary.Status == SalaryPaymentStatus.Paid)
        {
            throw new InvalidOperationException("This salary has already been paid.");
        }

        // FirstAsync throws InvalidOperationException if the employee row can't be found, before
        // anything is posted.
        var employee = await _db.Employees.AsNoTracking().FirstAsync(e => e.Id == salary.EmployeeId, ct);

        // Account code 5200 is debited with the net amount in the journal entry below.
        var salaryExpenseAccount = await _db.GetSystemAccountAsync("5200", ct);
        // A Cash payment never passes a chosen account id, and the third argument is true only for
        // "Bank".
        var moneyAccount = await _db.ResolveMoneyAccountAsync(
            DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode),
            dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId,
            dto.PaymentMode == "Bank",
            ct);

        // The money account's id is stored on the salary unless the resolved account has code
        // "1000", in which case MoneyAccountId stays null.
        salary.MoneyAccountId = moneyAccount.Code != "1000" ? moneyAccount.Id : null;

        // The voucher number pads the month to two digits, so month 3 for employee 42 ends in
        // "-03-42". Debit and credit both use NetSalary, which keeps the entry balanced.
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = $"SAL-{salary.PeriodYear}-{salary.PeriodMonth:D2}-{salary.EmployeeId}",
            VoucherType = VoucherType.Payment,
            EntryDate = dto.PaidDate,
            Description = $"Salary payment - {employee.FullName} ({salary.PeriodMonth}/{salary.PeriodYear})",
            ReferenceNo = $"EMP-{employee.Code}",
            Lines =
            [
                new JournalEntryLine { AccountId = salaryExpenseAccount.Id, DebitAmount = salary.NetSalary, CreditAmount = 0 },
                new JournalEntryLine { AccountId = moneyAccount.Id, DebitAmount = 0, CreditAmount = salary.NetSalary }
            ]
        });

        if (salary.LinkedLoanId is not null)
        {
            // A linked loan that no longer exists is skipped silently; the salary is still paid
            // and no repayment row is added.
            var loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == salary.LinkedLoanId.Value, ct);
            if (loan is not null)
            {
                // The recovered amount is worked out as the payslip withheld it: against the
                // balance it was generated on, which is today's balance plus the repayments
                // recorded since. A repayment in between can take the loan below zero, which
                // records what the employee overpaid.
                var since = await _db.EmployeeLoanRepayments
                    .Where(r => r.EmployeeLoanId == loan.Id && r.CreatedAt > salary.CreatedAt)
                    .SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;
                // Worked example: the payslip was generated against a balance of 3000 with a 5000
                // installment, so it withheld 3000. A manual repayment of 1000 since then leaves
                // 2000, and since is 1000. The applied amount is min(5000, 2000 + 1000) = 3000, so
                // the balance becomes -1000 and the loan is marked FullyRepaid. With no later
                // repayments, the cast to decimal? makes SumAsync return null and since is 0.
                var appliedAmount = Math.Min(loan.MonthlyInstallment, loan.RemainingBalance + since);

                loan.RemainingBalance -= appliedAmount;

                if (loan.RemainingBalance <= 0)
                {
                    loan.Status = LoanStatus.FullyRepaid;
                }

                // ViaPayroll true separates this recovery from manual repayments; the row uses the
                // paid date, not the generation date.
                _db.EmployeeLoanRepayments.Add(new EmployeeLoanRepayment
                {
                    EmployeeLoanId = loan.Id,
                    RepaymentDate = dto.PaidDate,
                    Amount = appliedAmount,
                    ViaPayroll = true
                });
            }
        }

        // The journal entry, loan change, repayment row and these status fields are all written in
        // the single save below.
        salary.Status = SalaryPaymentStatus.Paid;
        salary.PaidDate = dto.PaidDate;
        salary.PaymentMode = dto.PaymentMode;
        salary.TerminalId = dto.TerminalId;

        await _db.SaveChangesAsync(ct);
    }

    // ---------- Performance Reviews ----------

    public async Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default)
    {
        // Ratings 1 to 5 inclusive are accepted; the employee and reviewer ids are stored without
        // checking that they exist.
        if (dto.Rating is < 1 or > 5)
        {
            throw new InvalidOperationException("Rating must be between 1 and 5.");
        }

        var review = new EmployeePerformanceReview
        {
            EmployeeId = dto.EmployeeId,
            ReviewDate = dto.ReviewDate,
            ReviewerUserId = dto.ReviewerUserId,
            Rating = dto.Rating,
            Comments = dto.Comments
        };

        _db.EmployeePerformanceReviews.Add(review);
        await _db.SaveChangesAsync(ct);

        return review.Id;
    }

    public async Task<IReadOnlyList<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default)
    {
        var reviews = await _db.EmployeePerformanceReviews.AsNoTracking().Include(r => r.Employee)
            .Where(r => r.EmployeeId == employeeId).OrderByDescending(r => r.ReviewDate).ToListAsync(ct);

        // Reviewer users are fetched in one query for all reviews instead of one query per review;
        // Distinct keeps repeated reviewer ids out of the IN list.
        var reviewerIds = reviews.Select(r => r.ReviewerUserId).Distinct().ToList();
        var reviewers = await _db.Users.AsNoTracking().Where(u => reviewerIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        // A reviewer id with no matching user shows as "Unknown" rather than failing the whole
        // list.
        return reviews.Select(r => new EmployeePerformanceReviewDto(
            r.Id, r.EmployeeId, r.Employee.FullName, r.ReviewDate,
            reviewers.TryGetValue(r.ReviewerUserId, out var reviewer) ? reviewer.FullName : "Unknown",
            r.Rating, r.Comments)).ToList();
    }

    // ---------- Employee Loans ----------

    public async Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default)
    {
        if (dto.LoanAmount <= 0)
        {
            throw new InvalidOperationException("Loan amount must be greater than zero.");
        }

        // Without this rule a zero installment would make every payroll recovery min(0, balance) =
        // 0.
        if (dto.MonthlyInstallment <= 0)
        {
            throw new InvalidOperationException("Monthly Installment must be greater than zero - otherwise this loan can never be recovered through payroll.");
        }

        // The balance starts at the full loan amount, and the status starts as Outstanding until a
        // repayment brings the balance to zero or below.
        var loan = new EmployeeLoan
        {
            EmployeeId = dto.EmployeeId,
            LoanAmount = dto.LoanAmount,
            LoanDate = dto.LoanDate,
            MonthlyInstallment = dto.MonthlyInstallment,
            RemainingBalance = dto.LoanAmount,
            Status = LoanStatus.Outstanding,
            Notes = dto.Notes
        };

        _db.EmployeeLoans.Add(loan);
        await _db.SaveChangesAsync(ct);

        return loan.Id;
    }

    /// <summary>
    /// With no employeeId every loan is returned, newest loan date first.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default)
    {
        var query = _db.EmployeeLoans.AsNoTracking().Include(l => l.Employee).AsQueryable();

        if (employeeId is not null)
        {
            query = query.Where(l => l.EmployeeId == employeeId.Value);
        }

        return await query.OrderByDescending(l => l.LoanDate)
            .Select(l => new EmployeeLoanDto(
                l.Id, l.EmployeeId, l.Employee.FullName, l.LoanAmount, l.LoanDate,
                l.MonthlyInstallment, l.RemainingBalance, l.Status.ToString(), l.Notes))
            .ToListAsync(ct);
    }

    /// <summary>Manual (off-payroll) repayment - cash the employee handed over themselves, or a final settlement. <see cref="EmployeeLoanRepayment.ViaPayroll"/> distinguishes this from a recovery taken against a salary payment, for history and reporting.</summary>
    public async Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default)
    {
        if (dto.Amount <= 0)
        {
            throw new InvalidOperationException("Repayment amount must be greater than zero.");
        }

        var loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == loanId, ct)
            ?? throw new KeyNotFoundException($"Loan {loanId} not found.");

        // A FullyRepaid loan is refused, which also covers a loan taken below zero by a payroll
        // recovery.
        if (loan.Status == LoanStatus.FullyRepaid)
        {
            throw new InvalidOperationException("This loan is already fully repaid.");
        }

        // The repayment is capped at the balance: handing over 2500 against 2000 remaining applies
        // 2000, closes the loan, and records 2000 as the repayment amount.
        var appliedAmount = Math.Min(dto.Amount, loan.RemainingBalance);

        loan.RemainingBalance -= appliedAmount;

        if (loan.RemainingBalance <= 0)
        {
            loan.Status = LoanStatus.FullyRepaid;
        }

        _db.EmployeeLoanRepayments.Add(new EmployeeLoanRepayment
        {
            EmployeeLoanId = loanId,
            RepaymentDate = dto.RepaymentDate,
            Amount = appliedAmount,
            ViaPayroll = false
        });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown loan id returns an empty list rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default) =>
        await _db.EmployeeLoanRepayments.AsNoTracking().Where(r => r.EmployeeLoanId == loanId).OrderByDescending(r => r.RepaymentDate)
            .Select(r => new EmployeeLoanRepaymentDto(r.Id, r.RepaymentDate, r.Amount, r.ViaPayroll))
            .ToListAsync(ct);
}
