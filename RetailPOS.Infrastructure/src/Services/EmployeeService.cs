using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public class EmployeeService : IEmployeeService
{
    private readonly RetailPosDbContext _db;
    public EmployeeService(RetailPosDbContext db) { _db = db; }

    public async Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(CancellationToken ct = default)
        => await _db.Employees.AsNoTracking()
            .Include(e => e.Warehouse)
            .Include(e => e.User)
            .OrderBy(e => e.FullName)
            .Select(e => new EmployeeDto(e.Id, e.Code, e.FullName, e.Phone, e.CnicNo, e.Address,
                e.Designation, e.Department, e.DateOfJoining, e.DateOfLeaving, e.BasicSalary,
                e.WarehouseId, e.Warehouse != null ? e.Warehouse.Name : null,
                e.UserId, e.User != null ? e.User.FullName : null, e.IsActive, e.IsDeliveryDriver, e.IsOrderBooker))
            .ToListAsync(ct);

    // Raises InvalidOperationException when the Employee Code, CNIC or phone is already
    // used by another employee (excluding the one being edited), the salary is negative
    // or the leaving date falls before the joining date.
    private async Task ValidateEmployeeAsync(CreateEmployeeDto dto, int? excludeId, CancellationToken ct)
    {
        // Passing the edited id stops an employee from clashing with their own stored Code, CNIC
        // or phone. On create, null is compared as 0.
        if (await _db.Employees.AnyAsync(e => e.Code == dto.Code && e.Id != (excludeId ?? 0), ct))
            throw new InvalidOperationException($"Employee code \"{dto.Code}\" is already in use.");

        if (dto.BasicSalary < 0)
            throw new InvalidOperationException("Basic Salary cannot be negative.");

        // A blank CNIC skips the check, so any number of employees may leave it empty. The same
        // applies to phone below.
        if (!string.IsNullOrWhiteSpace(dto.CnicNo)
            && await _db.Employees.AnyAsync(e => e.CnicNo == dto.CnicNo && e.Id != (excludeId ?? 0), ct))
            throw new InvalidOperationException($"An employee with CNIC \"{dto.CnicNo}\" already exists.");

        if (!string.IsNullOrWhiteSpace(dto.Phone)
            && await _db.Employees.AnyAsync(e => e.Phone == dto.Phone && e.Id != (excludeId ?? 0), ct))
            throw new InvalidOperationException($"An employee with phone \"{dto.Phone}\" already exists.");

        // A leaving date equal to the joining date is accepted.
        if (dto.DateOfLeaving.HasValue && dto.DateOfLeaving.Value < dto.DateOfJoining)
            throw new InvalidOperationException("Date of Leaving cannot be before Date of Joining.");
    }

    // Add-employee body, no quota / limit checks - the public CreateEmployeeAsync
    // wrapper below adds those.
    private async Task<int> CreateEmployeeCoreAsync(CreateEmployeeDto dto, CancellationToken ct = default)
    {
        // Rows hidden by global query filters are included, so a generated code is not taken from
        // one of them.
        if (string.IsNullOrWhiteSpace(dto.Code))
            dto = dto with { Code = await AutoCodes.NextAsync(_db.Employees.IgnoreQueryFilters().Select(e => e.Code), "E-", 4, ct) };

        await ValidateEmployeeAsync(dto, null, ct);

        var employee = new Employee
        {
            Code = dto.Code,
            FullName = dto.FullName,
            Phone = dto.Phone,
            CnicNo = dto.CnicNo,
            Address = dto.Address,
            Designation = dto.Designation,
            Department = dto.Department,
            DateOfJoining = dto.DateOfJoining,
            DateOfLeaving = dto.DateOfLeaving,
            BasicSalary = dto.BasicSalary,
            WarehouseId = dto.WarehouseId,
            UserId = dto.UserId,
            IsActive = dto.IsActive,
            IsDeliveryDriver = dto.IsDeliveryDriver,
            IsOrderBooker = dto.IsOrderBooker,
        };

        _db.Employees.Add(employee);
        await _db.SaveChangesAsync(ct);
        return employee.Id;
    }

    // Public entry point - subject to the demo-mode employee quota (see DemoMode).
    public async Task<int> CreateEmployeeAsync(CreateEmployeeDto dto, CancellationToken ct = default)
    {
        // Usage is recorded only after the insert succeeds, so a validation failure does not use
        // up quota.
        Domain.Branding.DemoMode.Check("Employees", 1);
        var employeeId = await CreateEmployeeCoreAsync(dto, ct);
        Domain.Branding.DemoMode.Record("Employees", 1);
        return employeeId;
    }

    // Returns a human-readable reason a given employee can't be deactivated yet, or
    // null when there is nothing preventing it. Today the only blocker is an open
    // shift on their linked user account.
    public async Task<string?> DescribeOpenActivityForEmployeeAsync(int employeeId, CancellationToken ct = default)
    {
        // A missing employee and an employee with no linked login both give null, so neither is
        // reported as blocked.
        var userId = await _db.Employees.AsNoTracking().Where(e => e.Id == employeeId).Select(e => e.UserId).FirstOrDefaultAsync(ct);
        if (userId is null) return null;

        // A shift with no terminal is still listed, named "a terminal", so it is not silently
        // dropped from the message.
        var openShiftTerminals = await _db.ShiftSessions.Where(s => s.UserId == userId.Value && s.Status == ShiftStatus.Open).Include(s => s.Terminal).Select(s => s.Terminal != null ? s.Terminal.Name : "a terminal").ToListAsync(ct);
        if (openShiftTerminals.Count == 0) return null;
        return $"This employee has an open shift on {string.Join(", ", openShiftTerminals)} that hasn't been closed yet.";
    }

    public async Task UpdateEmployeeAsync(int id, CreateEmployeeDto dto, CancellationToken ct = default)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == id, ct)
            ?? throw new KeyNotFoundException($"Employee {id} not found.");

        // Keep the existing Code when an edit doesn't supply one.
        if (string.IsNullOrWhiteSpace(dto.Code)) dto = dto with { Code = employee.Code };
        await ValidateEmployeeAsync(dto, id, ct);

        // Deactivating an employee also deactivates their linked login (if any),
        // unless that would leave the system without an active admin.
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
        employee.UserId = dto.UserId;
        employee.IsActive = dto.IsActive;
        employee.IsDeliveryDriver = dto.IsDeliveryDriver;
        employee.IsOrderBooker = dto.IsOrderBooker;

        // employee.UserId has already been replaced by dto.UserId, so the login checked here is
        // the newly linked one.
        if (deactivating && employee.UserId is { } userId)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
            // RoleId 0 skips the admin check. Otherwise the login stays active when disabling it
            // would leave no active admin. The employee is deactivated either way.
            if (user is not null && user.IsActive
                && (user.RoleId == 0 || !await AdminGuard.WouldLeaveNoAdminAsync(_db, userId, (await _db.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == user.RoleId, ct))?.Name, ct)))
                user.IsActive = false;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteEmployeeAsync(int id, CancellationToken ct = default)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == id, ct)
            ?? throw new KeyNotFoundException($"Employee {id} not found.");
        // This is a soft delete. Attendance, salary, loan and review rows that reference the
        // employee remain.
        employee.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    // Marks (or corrects) a single employee's attendance for a single day. One row
    // per employee per day - re-marking the same day overwrites it.
    public async Task MarkAttendanceAsync(MarkAttendanceDto dto, CancellationToken ct = default)
    {
        // An unknown status name throws ArgumentException. Matching is case-sensitive.
        var status = Enum.Parse<AttendanceStatus>(dto.Status);
        // The time of day is dropped so that every mark for one day matches the same row.
        var dateOnly = dto.AttendanceDate.Date;

        var existing = await _db.EmployeeAttendances.FirstOrDefaultAsync(
            a => a.EmployeeId == dto.EmployeeId && a.AttendanceDate == dateOnly, ct);
        if (existing is not null)
        {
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
                Notes = dto.Notes,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    // Every active employee, whether or not they've been marked - a caller wants to
    // see the whole workforce and mark the ones that haven't been yet.
    public async Task<IReadOnlyList<EmployeeAttendanceDto>> GetAttendanceAsync(DateTime date, CancellationToken ct = default)
    {
        var dateOnly = date.Date;

        var employees = await _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.FullName)
            .ToListAsync(ct);

        var existingAttendance = await _db.EmployeeAttendances.AsNoTracking()
            .Where(a => a.AttendanceDate == dateOnly)
            .ToListAsync(ct);

        return employees.Select(e =>
        {
            // Only active employees are listed, even if an inactive one was marked that day. A
            // missing row gives Id 0 and "Unmarked".
            var a = existingAttendance.FirstOrDefault(x => x.EmployeeId == e.Id);
            return new EmployeeAttendanceDto(a?.Id ?? 0, e.Id, e.FullName, dateOnly, a?.Status.ToString() ?? "Unmarked",
                a?.CheckInTime, a?.CheckOutTime, a?.Notes);
        }).ToList();
    }

    // Per-employee tallies across [fromDate, toDate] (inclusive), for employees who
    // have at least one marked day in that window - an employee with nothing marked
    // produces no row, since there is nothing to summarise.
    public async Task<IReadOnlyList<AttendanceSummaryDto>> GetAttendanceSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The day after toDate is used as an exclusive bound, so rows stamped at any time on the
        // last day are counted. Example: from the 1st to the 31st includes every row before the
        // 1st of the next month.
        var toDateInclusive = toDate.Date.AddDays(1);

        var attendance = await _db.EmployeeAttendances.AsNoTracking()
            .Include(a => a.Employee)
            .Where(a => a.AttendanceDate >= fromDate.Date && a.AttendanceDate < toDateInclusive)
            .ToListAsync(ct);

        // Statuses outside the five counted here still create a row for the employee but add to no
        // column.
        return attendance
            .GroupBy(a => new { a.EmployeeId, EmployeeName = a.Employee.FullName })
            .Select(g => new AttendanceSummaryDto(g.Key.EmployeeId, g.Key.EmployeeName,
                g.Count(a => a.Status == AttendanceStatus.Present),
                g.Count(a => a.Status == AttendanceStatus.Absent),
                g.Count(a => a.Status == AttendanceStatus.Leave),
                g.Count(a => a.Status == AttendanceStatus.HalfDay),
                g.Count(a => a.Status == AttendanceStatus.Holiday)))
            .OrderBy(s => s.EmployeeName)
            .ToList();
    }

    // Generates a not-yet-paid salary record for a given month, pre-filling the
    // attendance counts and, when a loan instalment is being deducted, the instalment
    // amount. The loan repayment (EmployeeLoanRepayment) is only recorded once the
    // salary is actually paid, so this draft leaves the loan balance untouched. Raises
    // InvalidOperationException when a salary record for this employee and month
    // already exists or the loan is already repaid, and KeyNotFoundException when the
    // employee or loan doesn't exist.
    // Add-salary body, no quota / limit checks - the public GenerateSalaryAsync
    // wrapper below adds those.
    private async Task<int> GenerateSalaryCoreAsync(GenerateSalaryDto dto, CancellationToken ct = default)
    {
        // The duplicate-period check runs first, so a repeat request fails even when its other
        // inputs would be invalid too.
        if (await _db.SalaryPayments.AnyAsync(s => s.EmployeeId == dto.EmployeeId && s.PeriodYear == dto.PeriodYear && s.PeriodMonth == dto.PeriodMonth, ct))
            throw new InvalidOperationException("A salary record for this employee and period already exists.");

        if (dto.Allowances < 0 || dto.Deductions < 0)
            throw new InvalidOperationException("Allowances and Deductions cannot be negative.");

        var employee = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == dto.EmployeeId, ct)
            ?? throw new KeyNotFoundException($"Employee {dto.EmployeeId} not found.");
        if (!employee.IsActive)
            throw new InvalidOperationException($"{employee.FullName} is not an active employee - reactivate them first if this salary is really needed.");

        // A PeriodMonth outside 1–12 makes this constructor throw ArgumentOutOfRangeException.
        var periodStart = new DateTime(dto.PeriodYear, dto.PeriodMonth, 1);
        var periodEnd = periodStart.AddMonths(1);
        var attendance = await _db.EmployeeAttendances.AsNoTracking()
            .Where(a => a.EmployeeId == dto.EmployeeId && a.AttendanceDate >= periodStart && a.AttendanceDate < periodEnd)
            .ToListAsync(ct);

        var loanDeduction = 0m;
        EmployeeLoan? loan = null;
        if (dto.LoanIdToDeduct is { } loanId)
        {
            loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == loanId && l.EmployeeId == dto.EmployeeId, ct)
                ?? throw new KeyNotFoundException($"Loan {loanId} not found for this employee.");
            if (loan.Status == LoanStatus.Repaid) throw new InvalidOperationException("This loan is already fully repaid.");
            // The cap keeps the last instalment from exceeding what is still owed.
            loanDeduction = Math.Min(loan.MonthlyInstallment, loan.RemainingBalance);
        }

        var totalDeductions = dto.Deductions + loanDeduction;
        // Example: basic 50,000 + allowances 5,000 − (deductions 2,000 + loan 10,000) = 43,000. A
        // negative result is rejected, and zero is allowed.
        var netSalary = employee.BasicSalary + dto.Allowances - totalDeductions;
        if (netSalary < 0)
            throw new InvalidOperationException($"Net salary would be negative ({netSalary:N2}) - Deductions exceed Basic Salary plus Allowances. Check the amounts before generating this payslip.");

        var salary = new SalaryPayment
        {
            EmployeeId = dto.EmployeeId,
            PeriodYear = dto.PeriodYear,
            PeriodMonth = dto.PeriodMonth,
            BasicSalary = employee.BasicSalary,
            Allowances = dto.Allowances,
            Deductions = totalDeductions,
            NetSalary = netSalary,
            DaysPresent = attendance.Count(a => a.Status == AttendanceStatus.Present),
            DaysAbsent = attendance.Count(a => a.Status == AttendanceStatus.Absent),
            DaysLeave = attendance.Count(a => a.Status == AttendanceStatus.Leave),
            Status = SalaryPaymentStatus.Pending,
            Notes = dto.Notes,
            LinkedLoanId = dto.LoanIdToDeduct,
        };
        _db.SalaryPayments.Add(salary);
        await _db.SaveChangesAsync(ct);
        return salary.Id;
    }

    // Public entry point - subject to the demo-mode payroll-run quota (see DemoMode).
    public async Task<int> GenerateSalaryAsync(GenerateSalaryDto dto, CancellationToken ct = default)
    {
        // Usage is recorded only after the draft is saved, so a rejected request does not use up
        // quota.
        Domain.Branding.DemoMode.Check("PayrollRuns", 1);
        var salaryId = await GenerateSalaryCoreAsync(dto, ct);
        Domain.Branding.DemoMode.Record("PayrollRuns", 1);
        return salaryId;
    }

    // Salary payment history - newest month first, optionally narrowed to a single
    // year and/or month (both optional, independently).
    public async Task<IReadOnlyList<SalaryPaymentDto>> GetSalaryPaymentsAsync(int? periodYear = null, int? periodMonth = null, CancellationToken ct = default)
    {
        var query = _db.SalaryPayments.AsNoTracking().Include(s => s.Employee).AsQueryable();
        if (periodYear.HasValue) query = query.Where(s => s.PeriodYear == periodYear.Value);
        if (periodMonth.HasValue) query = query.Where(s => s.PeriodMonth == periodMonth.Value);
        return await query.OrderByDescending(s => s.PeriodYear).ThenByDescending(s => s.PeriodMonth).ThenBy(s => s.Employee.FullName)
            .Select(s => new SalaryPaymentDto(s.Id, s.EmployeeId, s.Employee.FullName, s.PeriodYear, s.PeriodMonth,
                s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary, s.DaysPresent, s.DaysAbsent, s.DaysLeave,
                s.Status.ToString(), s.PaidDate, s.PaymentMode, s.Notes))
            .ToListAsync(ct);
    }

    // Marks a salary record paid - debits Salary Expense, credits the money account
    // chosen at payment time - and, if this salary deducted a loan instalment,
    // advances that loan and records an EmployeeLoanRepayment, so the loan and this
    // payroll run can never disagree about what was recovered.
    public async Task PaySalaryAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default)
    {
        var salary = await _db.SalaryPayments.FirstOrDefaultAsync(s => s.Id == salaryPaymentId, ct)
            ?? throw new KeyNotFoundException($"Salary payment {salaryPaymentId} not found.");
        // Paying twice would post a second journal with the same voucher number and deduct the
        // loan twice.
        if (salary.Status == SalaryPaymentStatus.Paid) throw new InvalidOperationException("This salary has already been paid.");

        var employee = await _db.Employees.AsNoTracking().FirstAsync(e => e.Id == salary.EmployeeId, ct);

        var salaryExpenseAccount = await _db.GetSystemAccountAsync("5200", ct);
        var money = await _db.ResolveMoneyAccountAsync(DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode), dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId, dto.PaymentMode == "Bank", ct);

        // A resolved account with code "1000" leaves MoneyAccountId null on the record. The
        // journal below still credits that account's Id.
        salary.MoneyAccountId = money.Code == "1000" ? null : money.Id;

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
                new JournalEntryLine { AccountId = money.Id, DebitAmount = 0, CreditAmount = salary.NetSalary },
            ],
        });

        if (salary.LinkedLoanId is { } loanId)
        {
            var loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == salary.LinkedLoanId.Value, ct);
            if (loan is not null)
            {
                // The instalment is worked out as the draft withheld it: against the balance it was
                // generated on, which is today's balance plus the repayments recorded since. A
                // repayment in between can take the loan below zero, which records what the
                // employee overpaid. Example: instalment 5,000 and balance 3,000 gives 3,000.
                var since = await _db.EmployeeLoanRepayments
                    .Where(r => r.EmployeeLoanId == loan.Id && r.CreatedAt > salary.CreatedAt)
                    .SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;
                var deducted = Math.Min(loan.MonthlyInstallment, loan.RemainingBalance + since);
                loan.RemainingBalance -= deducted;
                if (loan.RemainingBalance <= 0) loan.Status = LoanStatus.Repaid;
                _db.EmployeeLoanRepayments.Add(new EmployeeLoanRepayment
                {
                    EmployeeLoanId = loan.Id,
                    RepaymentDate = dto.PaidDate,
                    Amount = deducted,
                    ViaPayroll = true,
                });
            }
        }

        salary.Status = SalaryPaymentStatus.Paid;
        salary.PaidDate = dto.PaidDate;
        salary.PaymentMode = dto.PaymentMode;
        salary.TerminalId = dto.TerminalId;
        await _db.SaveChangesAsync(ct);
    }

    // A salary payment's journal entry is SAL-{year}-{month:D2}-{employeeId} - the
    // same number PaySalaryAsync minted, looked up here to edit/undo it.
    private static string SalaryJournalNo(SalaryPayment salary) => $"SAL-{salary.PeriodYear}-{salary.PeriodMonth:D2}-{salary.EmployeeId}";

    // Edits an already-paid salary payment - re-points the money account the salary
    // was paid from and, when the payment date changes, moves the linked payroll loan
    // repayment to the new date. Payment date, mode and account always move with the
    // journal, on edit.
    public async Task UpdateSalaryPaymentAsync(int salaryPaymentId, PaySalaryDto dto, CancellationToken ct = default)
    {
        var salary = await _db.SalaryPayments.FirstOrDefaultAsync(s => s.Id == salaryPaymentId, ct)
            ?? throw new KeyNotFoundException($"Salary payment {salaryPaymentId} not found.");
        if (salary.Status != SalaryPaymentStatus.Paid || salary.PaidDate is not { } paidDate)
            throw new InvalidOperationException("This salary has not been paid yet.");

        // Guard + lock the old state (the entry carries the old paid date), and the new one.
        await _db.EnsureCanChangeAsync("SalaryPayments", paidDate, ct);
        await _db.EnsurePeriodOpenAsync(paidDate, ct);
        await _db.EnsurePeriodOpenAsync(dto.PaidDate, ct);

        var employee = await _db.Employees.AsNoTracking().FirstAsync(e => e.Id == salary.EmployeeId, ct);

        var expense = await _db.GetSystemAccountAsync("5200", ct);
        var money = await _db.ResolveMoneyAccountAsync(DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode), dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId, dto.PaymentMode == "Bank", ct);

        salary.MoneyAccountId = money.Code == "1000" ? null : money.Id;

        // The repayment is found by the old paid date, so it is moved only when the date actually
        // changes. Amounts, NetSalary and the loan balance are never recomputed on edit.
        if (salary.LinkedLoanId is { } loanId && dto.PaidDate != paidDate)
        {
            // This uses the same matching rule as UndoPaymentCoreAsync. The two must agree, or a
            // later undo will not find the repayment this moved.
            var repayment = await _db.EmployeeLoanRepayments
                .Where(r => r.EmployeeLoanId == loanId && r.ViaPayroll && r.RepaymentDate == paidDate)
                .OrderByDescending(r => r.Id).FirstOrDefaultAsync(ct);
            if (repayment is not null) repayment.RepaymentDate = dto.PaidDate;
        }

        salary.PaidDate = dto.PaidDate;
        salary.PaymentMode = dto.PaymentMode;

        var lines = new List<JournalEntryLine>
        {
            new() { AccountId = expense.Id, DebitAmount = salary.NetSalary, CreditAmount = 0 },
            new() { AccountId = money.Id, DebitAmount = 0, CreditAmount = salary.NetSalary },
        };
        var description = $"Salary payment - {employee.FullName} ({salary.PeriodMonth}/{salary.PeriodYear})";
        // The voucher number has no date in it, so a date change still finds the same entry. When
        // no entry exists, one is created with the same number, so edit and undo keep working
        // afterwards.
        var entry = await _db.FindJournalAsync(SalaryJournalNo(salary), ct);
        if (entry is null)
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = SalaryJournalNo(salary), VoucherType = VoucherType.Payment,
                EntryDate = dto.PaidDate, Description = description, ReferenceNo = $"EMP-{employee.Code}",
                Lines = lines,
            });
        else _db.RewriteJournal(entry, dto.PaidDate, description, lines);
        await _db.SaveChangesAsync(ct);
    }

    // Reverses a paid salary: deletes its journal, undoes the linked loan repayment
    // and returns the record to Pending - not a deletion, the salary and its
    // attendance figures are kept; only the "paid" side-effects are undone.
    public async Task UndoSalaryPaymentAsync(int salaryPaymentId, CancellationToken ct = default)
    {
        var salary = await _db.SalaryPayments.FirstOrDefaultAsync(s => s.Id == salaryPaymentId, ct)
            ?? throw new KeyNotFoundException($"Salary payment {salaryPaymentId} not found.");
        // Undoing an unpaid salary is a silent no-op, so a repeated request does not throw.
        if (salary.Status != SalaryPaymentStatus.Paid) return;
        await UndoPaymentCoreAsync(salary, ct);
        await _db.SaveChangesAsync(ct);
    }

    // Undoes a salary's payment side-effects - removes its journal, gives the payroll
    // loan repayment back to the loan and resets the payment fields to Pending. The
    // caller saves, or deletes the record.
    private async Task UndoPaymentCoreAsync(SalaryPayment salary, CancellationToken ct)
    {
        // A Paid salary always gets a PaidDate from PaySalaryAsync. The Today fallback only
        // decides which period is guarded and which repayment date is matched.
        var paidDate = salary.PaidDate ?? DateTime.Today;
        await _db.EnsureCanChangeAsync("SalaryPayments", paidDate, ct);
        await _db.EnsurePeriodOpenAsync(paidDate, ct);

        _db.RemoveJournal(await _db.FindJournalAsync(SalaryJournalNo(salary), ct));

        if (salary.LinkedLoanId is { } loanId)
        {
            var loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == loanId, ct);
            if (loan is not null)
            {
                // The repayment is matched by loan, payroll flag and a date equal to the paid
                // date, because the row stores no salary id. If several payroll repayments for
                // this loan share that date, the one with the highest Id is given back.
                var repayment = await _db.EmployeeLoanRepayments
                    .Where(r => r.EmployeeLoanId == loanId && r.ViaPayroll && r.RepaymentDate == paidDate)
                    // Latest matching row.
                    .OrderByDescending(r => r.Id)
                    .FirstOrDefaultAsync(ct);
                if (repayment is not null)
                {
                    // This returns exactly what was recorded, not the current instalment. Any
                    // balance above zero reopens the loan.
                    loan.RemainingBalance += repayment.Amount;
                    if (loan.RemainingBalance > 0) loan.Status = LoanStatus.Active;
                    _db.EmployeeLoanRepayments.Remove(repayment);
                }
            }
        }

        // LinkedLoanId and the stored Deductions and NetSalary are kept, so paying again deducts
        // the loan instalment again.
        salary.Status = SalaryPaymentStatus.Pending;
        salary.PaidDate = null;
        salary.PaymentMode = null;
        salary.MoneyAccountId = null;
        salary.TerminalId = null;
    }

    // Deletes a salary record outright - undoing the payment first if it had already
    // been made, so no journal entry or loan repayment is left behind for a record
    // that is about to cease to exist.
    public async Task DeleteSalaryAsync(int salaryPaymentId, CancellationToken ct = default)
    {
        var salary = await _db.SalaryPayments.FirstOrDefaultAsync(s => s.Id == salaryPaymentId, ct)
            ?? throw new KeyNotFoundException($"Salary payment {salaryPaymentId} not found.");

        // A paid salary moves cash - lock against the period it was paid in.
        await _db.EnsureCanChangeAsync("SalaryPayments",
            salary.PaidDate ?? new DateTime(salary.PeriodYear, salary.PeriodMonth, 1), ct);

        // The undo runs before Remove, and the undo checks the paid-date lock again. A failure
        // leaves the record and its journal in place.
        if (salary.Status == SalaryPaymentStatus.Paid) await UndoPaymentCoreAsync(salary, ct);
        _db.SalaryPayments.Remove(salary);
        await _db.SaveChangesAsync(ct);
    }

    // Records a subjective periodic performance review - not tied to any payroll,
    // leave or attendance calculation.
    public async Task<int> CreatePerformanceReviewAsync(CreatePerformanceReviewDto dto, CancellationToken ct = default)
    {
        // Ratings 1 and 5 are both accepted.
        if (dto.Rating < 1 || dto.Rating > 5) throw new InvalidOperationException("Rating must be between 1 and 5.");
        var review = new EmployeePerformanceReview { EmployeeId = dto.EmployeeId, ReviewDate = dto.ReviewDate, ReviewerUserId = dto.ReviewerUserId, Rating = dto.Rating, Comments = dto.Comments };
        _db.EmployeePerformanceReviews.Add(review);
        await _db.SaveChangesAsync(ct);
        return review.Id;
    }

    // One employee's review history, newest review first.
    public async Task<IReadOnlyList<EmployeePerformanceReviewDto>> GetPerformanceReviewsAsync(int employeeId, CancellationToken ct = default)
    {
        var reviews = await _db.EmployeePerformanceReviews.AsNoTracking()
            .Include(r => r.Employee)
            .Where(r => r.EmployeeId == employeeId)
            .OrderByDescending(r => r.ReviewDate)
            .ToListAsync(ct);

        // Reviewers are loaded in one query rather than one per review. A reviewer with no user
        // row shows as "Unknown".
        var reviewerIds = reviews.Select(r => r.ReviewerUserId).Distinct().ToList();
        var reviewers = await _db.Users.AsNoTracking().Where(u => reviewerIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        return reviews.Select(r => new EmployeePerformanceReviewDto(r.Id, r.EmployeeId, r.Employee.FullName, r.ReviewDate,
            reviewers.TryGetValue(r.ReviewerUserId, out var u) ? u.FullName : "Unknown", r.Rating, r.Comments)).ToList();
    }

    // Records a new employee loan/advance - the full loan amount sits in
    // RemainingBalance until repayments are recorded against it.
    public async Task<int> CreateLoanAsync(CreateEmployeeLoanDto dto, CancellationToken ct = default)
    {
        if (dto.LoanAmount <= 0) throw new InvalidOperationException("Loan amount must be greater than zero.");
        // A zero instalment would make the payroll deduction Min(0, balance) = 0 every month.
        if (dto.MonthlyInstallment <= 0) throw new InvalidOperationException("Monthly Installment must be greater than zero - otherwise this loan can never be recovered through payroll.");
        var loan = new EmployeeLoan
        {
            EmployeeId = dto.EmployeeId,
            LoanAmount = dto.LoanAmount,
            LoanDate = dto.LoanDate,
            MonthlyInstallment = dto.MonthlyInstallment,
            RemainingBalance = dto.LoanAmount,
            Status = LoanStatus.Active,
            Notes = dto.Notes,
        };
        _db.EmployeeLoans.Add(loan);
        await _db.SaveChangesAsync(ct);
        return loan.Id;
    }

    // Every loan, newest first - or just one employee's loans when EmployeeId is given.
    public async Task<IReadOnlyList<EmployeeLoanDto>> GetLoansAsync(int? employeeId = null, CancellationToken ct = default)
    {
        var query = _db.EmployeeLoans.AsNoTracking().Include(l => l.Employee).AsQueryable();
        if (employeeId.HasValue) query = query.Where(l => l.EmployeeId == employeeId.Value);
        return await query.OrderByDescending(l => l.LoanDate)
            .Select(l => new EmployeeLoanDto(l.Id, l.EmployeeId, l.Employee.FullName, l.LoanAmount, l.LoanDate, l.MonthlyInstallment, l.RemainingBalance, l.Status.ToString(), l.Notes))
            .ToListAsync(ct);
    }

    // Records a follow-up repayment against a loan - capped at what's actually
    // still owed, and completes the loan once the balance reaches zero.
    public async Task RecordLoanRepaymentAsync(int loanId, RecordLoanRepaymentDto dto, CancellationToken ct = default)
    {
        if (dto.Amount <= 0) throw new InvalidOperationException("Repayment amount must be greater than zero.");
        var loan = await _db.EmployeeLoans.FirstOrDefaultAsync(l => l.Id == loanId, ct)
            ?? throw new KeyNotFoundException($"Loan {loanId} not found.");
        if (loan.Status == LoanStatus.Repaid) throw new InvalidOperationException("This loan is already fully repaid.");

        // Overpayment is capped. Example: 3,000 owed and 5,000 paid records 3,000, and the loan
        // becomes Repaid.
        var applied = Math.Min(dto.Amount, loan.RemainingBalance);
        loan.RemainingBalance -= applied;
        if (loan.RemainingBalance <= 0) loan.Status = LoanStatus.Repaid;

        _db.EmployeeLoanRepayments.Add(new EmployeeLoanRepayment { EmployeeLoanId = loanId, RepaymentDate = dto.RepaymentDate, Amount = applied, ViaPayroll = false });
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<EmployeeLoanRepaymentDto>> GetLoanRepaymentsAsync(int loanId, CancellationToken ct = default)
        => await _db.EmployeeLoanRepayments.AsNoTracking()
            .Where(r => r.EmployeeLoanId == loanId).OrderByDescending(r => r.RepaymentDate)
            .Select(r => new EmployeeLoanRepaymentDto(r.Id, r.RepaymentDate, r.Amount, r.ViaPayroll))
            .ToListAsync(ct);
}
