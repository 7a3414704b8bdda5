using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

// -----------------------------------------------------------------------------
// Staff Reports - Staff List, Attendance Summary, Salary/Payroll Register,
// Role Permission Matrix.
// -----------------------------------------------------------------------------
internal static partial class StaffReports
{
    // Staff List (All).
    internal static async Task<IEnumerable<object[]>> StaffListAll(ReportContext ctx)
    {
        var rows = await ctx.Db.Employees.AsNoTracking()
            .Select(e => new { e.Code, e.FullName, e.Designation, e.Department, e.Phone, e.DateOfJoining, e.BasicSalary, e.IsActive })
            .ToListAsync(ctx.Ct);
        // Sorting happens in memory after the query, not in the database.
        return rows.OrderBy(e => e.FullName).Select(e => ReportContext.Row(e.Code, e.FullName, e.Designation, e.Department,
            e.Phone, e.DateOfJoining, e.BasicSalary, e.IsActive ? "Active" : "Inactive"));
    }

    // Attendance Summary (per employee for period).
#if LEGACY_DUPLICATE // repeats AttendanceSummary of StaffReports.HrAndAudit.cs
    internal static async Task<IEnumerable<object[]>> AttendanceSummary(ReportContext ctx)
    {
        // The range is half-open, so a record dated exactly at To is excluded.
        var q = ctx.Db.EmployeeAttendances.AsNoTracking().Where(a => a.AttendanceDate >= ctx.From && a.AttendanceDate < ctx.To);
        if (ctx.P.EmployeeId is int empId) q = q.Where(a => a.EmployeeId == empId);
        var rows = await q.Select(a => new { a.EmployeeId, EmployeeName = a.Employee.FullName, a.Status }).ToListAsync(ctx.Ct);
        return rows.GroupBy(a => a.EmployeeId).Select(g =>
        {
            int Cnt(AttendanceStatus s) => g.Count(a => a.Status == s);
            // Holiday days are left out of the denominator, so they never lower the percentage.
            // Example: 20 records with 2 holidays give total 18.
            int total = g.Count() - Cnt(AttendanceStatus.Holiday);
            // A half day counts as 0.5 present. Example: 14 present and 2 half days over a total
            // of 18 give Pct(15, 18). Only employees with at least one record in the range appear.
            return ReportContext.Row(g.First().EmployeeName, Cnt(AttendanceStatus.Present), Cnt(AttendanceStatus.HalfDay), Cnt(AttendanceStatus.Absent),
                Cnt(AttendanceStatus.Leave), Cnt(AttendanceStatus.Holiday), ReportContext.Pct(Cnt(AttendanceStatus.Present) + Cnt(AttendanceStatus.HalfDay) * 0.5m, total));
        }).OrderBy(r => (string)r[0]);
    }
#endif

    // Salary / Payroll Register.
    internal static async Task<IEnumerable<object[]>> PayrollRegister(ReportContext ctx)
    {
        // Year and Month are read with .Value, so both must be set before this runs.
        var rows = await ctx.Db.SalaryPayments.AsNoTracking().Where(p => p.PeriodYear == ctx.P.Year.Value && p.PeriodMonth == ctx.P.Month.Value)
            .Select(p => new { Year = p.PeriodYear, Month = p.PeriodMonth, EmployeeName = p.Employee.FullName, p.BasicAmount, p.AllowanceAmount, p.DeductionAmount, p.NetPayable, p.Status, p.PaidOn })
            .ToListAsync(ctx.Ct);
        return rows.OrderBy(p => p.EmployeeName).Select(p => ReportContext.Row($"{p.Year}-{p.Month:00}", p.EmployeeName, p.BasicAmount, p.AllowanceAmount, p.DeductionAmount, p.NetPayable, p.Status.ToString(), p.PaidOn));
    }

    // Role & Permission Matrix.
#if LEGACY_DUPLICATE // repeats RolePermissions of StaffReports.HrAndAudit.cs
    internal static async Task<IEnumerable<object[]>> RolePermissions(ReportContext ctx)
    {
        // Only rows that grant viewing, directly or through FullAccess, reach the matrix.
        var rows = await ctx.Db.Permissions.AsNoTracking().Where(p => p.FullAccess || p.CanView)
            .Select(p => new { Role = p.Role.Name, p.Module, p.FullAccess, p.CanView, p.CanAdd, p.CanEdit, p.CanDelete, p.CanApprove, p.CanPrint, p.CanExport })
            .ToListAsync(ctx.Ct);
        // FullAccess turns every column to Yes, whatever the individual flags say. Rows are sorted
        // by role name, then by the module enum's own sort order, not by its text.
        return rows.OrderBy(p => p.Role).ThenBy(p => p.Module).Select(p => ReportContext.Row(p.Role, p.Module.ToString(),
            YesNo(p.FullAccess || p.CanView), YesNo(p.FullAccess || p.CanAdd), YesNo(p.FullAccess || p.CanEdit), YesNo(p.FullAccess || p.CanDelete), YesNo(p.FullAccess || p.CanApprove), YesNo(p.FullAccess || p.CanPrint), YesNo(p.FullAccess || p.CanExport)));
    }
#endif
}
