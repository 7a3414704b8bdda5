/*
 * Turns salary payments and employee loans into report rows. SalarySummaryAsync loads every
 * payment, keeps those the context's period check accepts, and groups them by year-month.
 * EmployeeLoansAsync loads non-deleted loans, optionally for one employee, and derives the repaid
 * amount for each loan. Both build their rows with ReportContext.Row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class StaffReports
{
    /// <summary>
    /// Gives one row per pay month. Employees are counted distinctly, and the last two columns
    /// split NetSalary by status, so together they equal the NetSalary total. For example, a Paid
    /// payment of 1000 and an 800 payment in any other status give Paid 1000 and Unpaid 800.
    /// </summary>
    private static async Task<IEnumerable<object[]>> SalarySummaryAsync(ReportContext ctx)
    {
        var payments = await ctx.Db.SalaryPayments
            .AsNoTracking()
            .Select(s => new
            {
                s.PeriodYear,
                s.PeriodMonth,
                s.EmployeeId,
                s.BasicSalary,
                s.Allowances,
                s.Deductions,
                s.NetSalary,
                s.Status
            })
            .ToListAsync(ctx.Ct);

        // The period filter runs in memory because InPeriod is a C# method EF Core cannot
        // translate, so every salary payment row is loaded first. Keys are zero-padded, e.g.
        // "2024-03", so ordinal ordering is chronological.
        return payments
            .Where(s => ctx.InPeriod(s.PeriodYear, s.PeriodMonth))
            .GroupBy(s => $"{s.PeriodYear}-{s.PeriodMonth:00}")
            .OrderBy(g => g.Key)
            .Select(g => ReportContext.Row(
                g.Key,
                g.Select(s => s.EmployeeId).Distinct().Count(),
                g.Sum(s => s.BasicSalary),
                g.Sum(s => s.Allowances),
                g.Sum(s => s.Deductions),
                g.Sum(s => s.NetSalary),
                g.Where(s => s.Status == SalaryPaymentStatus.Paid).Sum(s => s.NetSalary),
                g.Where(s => s.Status != SalaryPaymentStatus.Paid).Sum(s => s.NetSalary)));
    }

    private static async Task<IEnumerable<object[]>> EmployeeLoansAsync(ReportContext ctx)
    {
        // Soft-deleted loans are dropped in the database query, before any employee filter.
        var query = ctx.Db.EmployeeLoans.AsNoTracking().Where(l => !l.IsDeleted);
        // Without an EmployeeId, loans for all employees are listed.
        if (ctx.P.EmployeeId is int employeeId)
            query = query.Where(l => l.EmployeeId == employeeId);

        // Repaid is LoanAmount minus RemainingBalance with no floor. A remaining balance of 1200
        // on a 1000 loan shows Repaid as -200.
        var loans = await query
            .Select(l => new
            {
                Employee = l.Employee.FullName,
                l.LoanDate,
                l.LoanAmount,
                l.MonthlyInstallment,
                l.RemainingBalance,
                l.Status
            })
            .ToListAsync(ctx.Ct);

        // Ordering by Status uses the enum's numeric value, not its name.
        return loans
            .OrderBy(l => l.Status)
            .ThenBy(l => l.Employee)
            .Select(l => ReportContext.Row(
                l.Employee,
                l.LoanDate,
                l.LoanAmount,
                l.MonthlyInstallment,
                l.LoanAmount - l.RemainingBalance,
                l.RemainingBalance,
                l.Status.ToString()));
    }
}
