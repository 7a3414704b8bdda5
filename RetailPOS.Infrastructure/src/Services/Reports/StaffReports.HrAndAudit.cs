/*
 * Builds staff, HR and audit report rows from the EF Core context in ctx.Db. Each method composes
 * a read-only query and, where it applies, narrows it by the employee's branch and by the ctx.From
 * / ctx.To range. It then projects only the needed columns, caps how many rows load, and finishes
 * sorting and aggregation in memory. Results are shaped by ReportContext.Row. UserPerformance and
 * AuditTrail also resolve user ids to names through the UserNames lookup.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Staff / HR management reports — employees, attendance, salary,
/// loans and audit trail. Methods honour the supplied date / branch
/// scope where it applies and return rows ready for HTML / print / Excel rendering.</summary>
internal static partial class StaffReports
{
    /// <summary>
    /// Lists each role's rights per module, with no branch or date scope. The query loads at most
    /// 1500 rows, and the role-then-module order is applied in memory to whatever was loaded.
    /// </summary>
    public static async Task<IEnumerable<object[]>> RolePermissions(ReportContext ctx)
    {
        var perms = await ctx.Db.Permissions.AsNoTracking()
            .Select(p => new { p.Role, p.Module, p.CanView, p.CanAdd, p.CanEdit, p.CanDelete,
                               p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess })
            .Take(1500).ToListAsync(ctx.Ct);
        // FullAccess turns on every flag in the row, whatever the individual Can* values say.
        return perms.OrderBy(p => p.Role).ThenBy(p => p.Module).Select(p => ReportContext.Row(
            p.Role, p.Module.ToString(),
            YesNo(p.FullAccess || p.CanView),   YesNo(p.FullAccess || p.CanAdd),
            YesNo(p.FullAccess || p.CanEdit),   YesNo(p.FullAccess || p.CanDelete),
            YesNo(p.FullAccess || p.CanApprove), YesNo(p.FullAccess || p.CanPrint),
            YesNo(p.FullAccess || p.CanExport)));
    }

    /// <summary>
    /// Lists employees, capped at 5000 rows and sorted by full name in memory. IsActive is rendered
    /// as the text Active or Inactive.
    /// </summary>
    public static async Task<IEnumerable<object[]>> Employees(ReportContext ctx)
    {
        var q = ctx.Db.Employees.AsNoTracking();
        // Without a BranchId every branch's employees are included.
        if (ctx.BranchId.HasValue) q = q.Where(e => e.BranchId == ctx.BranchId.Value);
        var rows = await q
            .Select(e => new { e.Code, e.FullName, e.Designation, e.Department, e.Phone,
                               e.DateOfJoining, e.BasicSalary, e.IsActive })
            .Take(5000).ToListAsync(ctx.Ct);
        return rows.OrderBy(e => e.FullName).Select(e => ReportContext.Row(e.Code, e.FullName, e.Designation,
            e.Department, e.Phone, e.DateOfJoining, e.BasicSalary,
            e.IsActive ? "Active" : "Inactive"));
    }

    /// <summary>Attendance summary by employee over the date range — present /
    /// absent / late / half-day / leave counts and an effective present %.</summary>
    public static async Task<IEnumerable<object[]>> AttendanceSummary(ReportContext ctx)
    {
        // The range is half-open, so a record dated exactly ctx.To is excluded.
        var q = ctx.Db.Attendances.AsNoTracking()
            .Where(a => a.Date >= ctx.From && a.Date < ctx.To);
        if (ctx.BranchId.HasValue)
            q = q.Where(a => a.Employee != null && a.Employee.BranchId == ctx.BranchId.Value);

        var rows = await q
            .Select(a => new { a.EmployeeId, Employee = a.Employee!.FullName, a.Status })
            .ToListAsync(ctx.Ct);
        // Counting happens in memory over every loaded record, with one row per EmployeeId.
        return rows.GroupBy(a => a.EmployeeId)
            .Select(g =>
            {
                // HalfDay and Leave records count toward the divisor but add nothing to the
                // numerator, so they lower the percentage.
                var absent = g.Count(x => x.Status == AttendanceStatus.Absent);
                // Absent days stay in the divisor, so the percentage is measured against every
                // day the employee was recorded. Example: 10 Present, 4 Late and 6 Absent gives
                // total 20 and a score of (10 + 2) / 20.
                var total = g.Count();
                // The name comes from the first record of the group. Grouping is by EmployeeId, so
                // two employees with the same name still get separate rows.
                return ReportContext.Row(g.First().Employee,
                    g.Count(x => x.Status == AttendanceStatus.Present),
                    g.Count(x => x.Status == AttendanceStatus.Late),
                    g.Count(x => x.Status == AttendanceStatus.HalfDay),
                    g.Count(x => x.Status == AttendanceStatus.Leave),
                    absent,
                    ReportContext.Pct(g.Count(x => x.Status == AttendanceStatus.Present)
                        + g.Count(x => x.Status == AttendanceStatus.Late) * 0.5m, total));
            })
            .OrderBy(r => (string)r[0]);
    }

    public static async Task<IEnumerable<object[]>> Absences(ReportContext ctx)
    {
        // Only Absent records inside the half-open date range are read.
        var q = ctx.Db.Attendances.AsNoTracking()
            .Where(a => a.Date >= ctx.From && a.Date < ctx.To && a.Status == AttendanceStatus.Absent);
        if (ctx.BranchId.HasValue)
            q = q.Where(a => a.Employee != null && a.Employee.BranchId == ctx.BranchId.Value);

        // Ordering newest first in the database before Take means the cap keeps the most recent
        // ctx.Take absences. The branch column comes from the employee's own branch.
        var rows = await q
            .Select(a => new { a.Date, Employee = a.Employee!.FullName,
                               Branch = a.Employee!.Branch!.Name, a.Notes })
            .OrderByDescending(a => a.Date).Take(ctx.Take).ToListAsync(ctx.Ct);
        return rows.Select(a => ReportContext.Row(a.Date, a.Employee, a.Branch, a.Notes));
    }

    public static async Task<IEnumerable<object[]>> Salaries(ReportContext ctx)
    {
        // Soft-deleted salary records are skipped.
        var q = ctx.Db.Salaries.AsNoTracking().Where(s => !s.IsDeleted);
        if (ctx.BranchId.HasValue)
            q = q.Where(s => s.Employee != null && s.Employee.BranchId == ctx.BranchId.Value);
        // Overlap test: a salary period is kept when it ends on or after From and starts before
        // To. That keeps periods that only partly cross the range, and the MinValue and MaxValue
        // sentinels skip the filter entirely.
        if (ctx.From > DateTime.MinValue) q = q.Where(s => s.PeriodEnd >= ctx.From);
        if (ctx.To < DateTime.MaxValue) q = q.Where(s => s.PeriodStart < ctx.To);

        // Sorting by period newest first before Take keeps the latest periods when the cap is
        // reached.
        var rows = await q.Select(s => new {
            Employee = s.Employee!.FullName, PeriodYear = s.PeriodYear, PeriodMonth = s.PeriodMonth,
            s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary, s.Status, s.PaidDate })
            .OrderByDescending(s => s.PeriodYear).ThenByDescending(s => s.PeriodMonth)
            .Take(ctx.Take)
            .ToListAsync(ctx.Ct);
        // The in-memory sort adds employee name as a tiebreaker within a month. The period label
        // pads the month, so month 3 shows as 03.
        return rows.OrderByDescending(s => s.PeriodYear).ThenByDescending(s => s.PeriodMonth)
            .ThenBy(s => s.Employee)
            .Select(s => ReportContext.Row($"{s.PeriodYear}-{s.PeriodMonth:00}",
            s.Employee, s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary,
            s.Status.ToString(), s.PaidDate));
    }

    /// <summary>Salary totals per pay-period month — net salary expense,
    /// allowances, deductions plus the count of employees paid.</summary>
    public static async Task<IEnumerable<object[]>> SalaryMonthly(ReportContext ctx)
    {
        // Uses the same deletion, branch and period-overlap filters as Salaries.
        var q = ctx.Db.Salaries.AsNoTracking().Where(s => !s.IsDeleted);
        if (ctx.BranchId.HasValue)
            q = q.Where(s => s.Employee != null && s.Employee.BranchId == ctx.BranchId.Value);
        if (ctx.From > DateTime.MinValue) q = q.Where(s => s.PeriodEnd >= ctx.From);
        if (ctx.To < DateTime.MaxValue) q = q.Where(s => s.PeriodStart < ctx.To);

        // No row cap is applied here, so every matching salary record is loaded before grouping.
        var rows = await q.Select(s => new {
            PeriodYear = s.PeriodYear, PeriodMonth = s.PeriodMonth,
            s.EmployeeId, s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary, s.Status })
            .ToListAsync(ctx.Ct);
        // The group key is the zero-padded period label. Descending string order therefore follows
        // the calendar: without the padding, month 9 would sort above month 10. The employee count
        // uses distinct ids, so two salary records for one employee in a month count once. The
        // last two sums split net salary into Paid and not Paid, and together they equal the net
        // total.
        return rows
            .GroupBy(s => $"{s.PeriodYear}-{s.PeriodMonth:00}")
            .OrderByDescending(g => g.Key)
            .Select(g => ReportContext.Row(g.Key,
                g.Select(s => s.EmployeeId).Distinct().Count(),
                g.Sum(s => s.BasicSalary),
                g.Sum(s => s.Allowances),
                g.Sum(s => s.Deductions),
                g.Sum(s => s.NetSalary),
                g.Where(s => s.Status == SalaryPaymentStatus.Paid).Sum(s => s.NetSalary),
                g.Where(s => s.Status != SalaryPaymentStatus.Paid).Sum(s => s.NetSalary)));
    }

    public static async Task<IEnumerable<object[]>> Loans(ReportContext ctx)
    {
        // Loans have no date filter, only deletion and optional branch scope.
        var q = ctx.Db.EmployeeLoans.AsNoTracking().Where(l => !l.IsDeleted);
        if (ctx.BranchId.HasValue)
            q = q.Where(l => l.Employee != null && l.Employee.BranchId == ctx.BranchId.Value);
        // Taking the newest ctx.Take loans by LoanDate happens in the database. The in-memory sort
        // then groups them by status enum order and employee name.
        var rows = await q
            .Select(l => new { Employee = l.Employee!.FullName, l.LoanDate, l.LoanAmount,
                               l.MonthlyInstallment, l.RemainingBalance, l.Status })
            .OrderByDescending(l => l.LoanDate).Take(ctx.Take).ToListAsync(ctx.Ct);
        // The repaid column is derived as LoanAmount minus RemainingBalance. For example, 1000
        // lent with 400 remaining shows 600 repaid.
        return rows.OrderBy(l => l.Status).ThenBy(l => l.Employee)
            .Select(l => ReportContext.Row(l.Employee, l.LoanDate, l.LoanAmount,
            l.MonthlyInstallment, l.LoanAmount - l.RemainingBalance, l.RemainingBalance,
            l.Status.ToString()));
    }

    public static async Task<IEnumerable<object[]>> UserPerformance(ReportContext ctx)
    {
        var q = ctx.Db.PerformanceReviews.AsNoTracking().Where(p => !p.IsDeleted);
        if (ctx.BranchId.HasValue)
            q = q.Where(p => p.Employee != null && p.Employee.BranchId == ctx.BranchId.Value);
        // Review dates use the same half-open range, and either bound is skipped when it is left
        // at its MinValue or MaxValue sentinel.
        if (ctx.From > DateTime.MinValue) q = q.Where(p => p.ReviewDate >= ctx.From);
        if (ctx.To < DateTime.MaxValue) q = q.Where(p => p.ReviewDate < ctx.To);

        // User names are loaded once into a dictionary keyed by user id, for lookup while building
        // rows.
        var users = await UserNames(ctx);
        var rows = await q.Select(p => new {
            p.ReviewDate, p.TargetAchievedPct, p.Rating, p.UserId,
            Employee = p.Employee!.FullName })
            .OrderByDescending(p => p.ReviewDate)
            .Take(ctx.Take).ToListAsync(ctx.Ct);
        // A null UserId or an id missing from the lookup shows as an empty string, as does a null
        // rating.
        return rows.OrderByDescending(p => p.ReviewDate).Select(p => ReportContext.Row(p.ReviewDate,
            p.UserId != null && users.TryGetValue(p.UserId.Value, out var u) ? u : "",
            p.Employee, p.TargetAchievedPct, p.Rating ?? ""));
    }

    public static async Task<IEnumerable<object[]>> AuditTrail(ReportContext ctx)
    {
        // Filtering for this report comes from AuditQuery. Here the rows are only ordered newest
        // first and capped at ctx.Take.
        var q = AuditQuery(ctx);
        var rows = await q.Select(a => new { a.Timestamp, a.UserId, a.Module, a.Action,
            a.RecordType, a.RecordId })
            .OrderByDescending(a => a.Timestamp).Take(ctx.Take).ToListAsync(ctx.Ct);
        // User names are resolved after the audit rows are fetched, and an unknown or null UserId
        // renders as empty text.
        var users = await UserNames(ctx);
        return rows.Select(a => ReportContext.Row(a.Timestamp,
            a.UserId != null && users.TryGetValue(a.UserId.Value, out var u) ? u : "",
            a.Module, a.Action.ToString(), a.RecordType ?? "", a.RecordId.ToString()));
    }
}
