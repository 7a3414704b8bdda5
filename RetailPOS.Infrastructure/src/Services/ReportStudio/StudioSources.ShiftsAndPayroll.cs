using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    /// <summary>
    /// Half-open window: shifts opened at or after From and strictly before To, so adjacent periods
    /// never share a shift. Sorting happens in memory after the query, after Status has become a
    /// string.
    /// </summary>
    public static readonly Func<StudioLoadContext, Task<List<ShiftRow>>> ShiftsAsync = async ctx =>
        (await ctx.Db.ShiftSessions.AsNoTracking()
                .Where(s => s.OpenedAt >= ctx.From && s.OpenedAt < ctx.To)
                .Select(s => new ShiftRow(
                    s.Id, s.Terminal.Name, s.User.FullName, s.OpenedAt, s.ClosedAt,
                    s.OpeningCash, s.ClosingCashExpected, s.ClosingCashCounted,
                    s.Status.ToString()))
                .ToListAsync(ctx.Ct))
            .OrderBy(s => s.OpenedAt).ToList();

    // -- HR / Payroll --------------------------------------------------------

    public static readonly Func<StudioLoadContext, Task<List<PayrollRow>>> PayrollAsync = async ctx =>
        (await ctx.Db.SalaryPayments.AsNoTracking()
                .Select(s => new
                {
                    s.PeriodYear, s.PeriodMonth,
                    Employee = s.Employee.FullName, Department = s.Employee.Department,
                    Designation = s.Employee.Designation, s.BasicSalary, s.Allowances,
                    s.Deductions, s.NetSalary, s.Status, s.PaidDate,
                    s.DaysPresent, s.DaysAbsent, s.DaysLeave,
                })
                .ToListAsync(ctx.Ct))
            .Select(s => new PayrollRow(
                $"{s.PeriodYear}-{s.PeriodMonth:00}", s.Employee, s.Department,
                s.Designation, s.BasicSalary, s.Allowances, s.Deductions, s.NetSalary,
                s.Status.ToString(), s.PaidDate, s.DaysPresent, s.DaysAbsent, s.DaysLeave))
            .OrderBy(s => s.Month).ThenBy(s => s.Employee).ToList();

    // -- Compliance ----------------------------------------------------------

#if LEGACY_DUPLICATE // another data model (AuditLogs, Occurred, FraudFlag); StudioSources.SourceList reads AuditLogEntries
    public static readonly Func<StudioLoadContext, Task<List<AuditRow>>> AuditAsync = async ctx =>
    {
        // Usernames are loaded up front into a map keyed by user id, so the audit query needs no
        // join and entries whose user row no longer exists still appear.
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.Username }).ToDictionaryAsync(u => u.Id, u => u.Username, ctx.Ct);
        var raw = await ctx.Db.AuditLogs.AsNoTracking()
            .Where(a => a.Occurred >= ctx.From && a.Occurred < ctx.To)
            .Select(a => new { a.Occurred, a.UserId, a.Module, a.Action, a.Description, a.FraudFlag })
            .ToListAsync(ctx.Ct);
        // A null UserId is shown as "(system)", while an id with no matching user is shown as
        // "(deleted user)". FraudFlag becomes 1 or 0, and the newest entries come first.
        return raw.Select(a => new AuditRow(
                a.Occurred, a.UserId, a.UserId is null ? "(system)" : users.GetValueOrDefault(a.UserId.Value, "(deleted user)"),
                a.Action, a.Description, a.FraudFlag ? 1 : 0))
            .OrderByDescending(a => a.Occurred).ToList();
    };
#endif
}
