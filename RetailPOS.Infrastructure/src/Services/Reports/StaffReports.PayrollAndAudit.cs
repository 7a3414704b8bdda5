using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Staff domain reports.</summary>
internal static partial class StaffReports
{
    internal static async Task<IEnumerable<object[]>> SalaryPayrollReport(ReportContext ctx)
    {
        var q = ctx.Db.SalaryPayments.AsNoTracking().AsQueryable();
        if (ctx.P.EmployeeId is { } eid) q = q.Where(s => s.EmployeeId == eid);

        var rows = await q
            .Select(s => new {
                s.PeriodYear,
                s.PeriodMonth,
                Employee = s.Employee!.FullName,
                s.BasicSalary,
                s.Allowances,
                s.Deductions,
                s.NetSalary,
                s.Status,
                s.PaidDate})
            .ToListAsync(ctx.Ct);

        // Period filtering is done after loading because it builds a date from separate year and
        // month columns. A month of 3 is shown as "03" so labels sort and read evenly.
        return rows
            .Where(s => InPeriod(ctx, s.PeriodYear, s.PeriodMonth))
            .OrderBy(s => s.PeriodYear)
            .ThenBy(s => s.PeriodMonth)
            .ThenBy(s => s.Employee)
            .Select(s => ReportContext.Row(
                $"{s.PeriodYear}-{s.PeriodMonth:00}",
                s.Employee,
                s.BasicSalary,
                s.Allowances,
                s.Deductions,
                s.NetSalary,
                s.Status.ToString(),
                s.PaidDate));
    }

    internal static async Task<IEnumerable<object[]>> UserActivityAuditReport(ReportContext ctx)
    {
        var users = await ctx.UserNames();
        var rows = await ctx.Db.AuditLogs.AsNoTracking()
            .Select(a => new { a.Timestamp, a.UserId, a.Module, a.Action, a.RecordType, a.RecordId })
            .ToListAsync(ctx.Ct);

        // Sorting on the stored timestamp gives the same order as on its local-time value.
        return rows
            .Where(a => ctx.InDate(a.Timestamp.ToLocalTime()))
            .OrderByDescending(a => a.Timestamp)
            .Select(a => ReportContext.Row(
                a.Timestamp.ToLocalTime(),
                a.UserId is { } u ? users.GetValueOrDefault(u) : null,
                a.Module,
                a.Action.ToString(),
                a.RecordType,
                a.RecordId));
    }

    internal static async Task<IEnumerable<object[]>> UserActivitySummaryReport(ReportContext ctx)
    {
        var rows = await ctx.Db.AuditLogs.AsNoTracking()
            .Select(a => new { a.Timestamp, a.UserId, a.Action })
            .ToListAsync(ctx.Ct);

        var list = rows.Where(a => ctx.InDate(a.Timestamp.ToLocalTime())).ToList();

        var users = await ctx.UserNames();

        // Entries with no user and entries whose user has no name both show as "-", so the report
        // can hold more than one "-" row.
        var grouped = list.GroupBy(a => a.UserId)
            .Select(g => new
            {
                User = g.Key is { } k ? users.GetValueOrDefault(k) ?? "-" : "-",
                Creates = g.Count(a => a.Action == AuditAction.Create),
                Updates = g.Count(a => a.Action == AuditAction.Update),
                Deletes = g.Count(a => a.Action == AuditAction.Delete),
                Total = g.Count()
            });

        return grouped.Select(g => ReportContext.Row(
            g.User,
            g.Creates,
            g.Updates,
            g.Deletes,
            g.Total));
    }

    internal static async Task<IEnumerable<object[]>> EmployeePerformanceReport(ReportContext ctx)
    {
        var q = ctx.Db.EmployeeReviews.AsNoTracking().AsQueryable();
        if (ctx.P.EmployeeId is { } e) q = q.Where(r => r.EmployeeId == e);

        var reviews = await q
            .Select(r => new { r.ReviewDate, Employee = r.Employee!.FullName, r.Rating, r.ReviewerUserId, r.Comments })
            .ToListAsync(ctx.Ct);

        var users = await ctx.UserNames();

        var list = reviews.Where(r => ctx.InDate(r.ReviewDate))
            .OrderByDescending(r => r.ReviewDate)
            .ThenBy(r => r.Employee);

        return list.Select(r => ReportContext.Row(
            r.ReviewDate,
            r.Employee,
            r.Rating,
            users.GetValueOrDefault(r.ReviewerUserId),
            r.Comments));
    }

    internal static async Task<IEnumerable<object[]>> BackupHistoryReport(ReportContext ctx)
    {
        // The permission check runs before any audit data is read.
        SettingsGate.Require(ctx.Db, ctx.CurrentUser, PermissionKeys.SystemBackupExport);
        var rows = await ctx.Db.AuditLogs.AsNoTracking()
            .Where(a => a.Module == "Backup" && a.RecordType == "BackupFile")
            .Select(a => new { a.Timestamp, a.UserId, a.Module, a.RecordType, a.RecordId })
            .ToListAsync(ctx.Ct);

        var users = await ctx.UserNames();

        return rows.Where(a => ctx.InDate(a.Timestamp.ToLocalTime()))
            .OrderByDescending(a => a.Timestamp)
            .Select(a => ReportContext.Row(
                a.Timestamp.ToLocalTime(),
                a.UserId is { } u ? users.GetValueOrDefault(u) : null,
                a.Module,
                a.RecordType,
                a.RecordId));
    }

    internal static async Task<IEnumerable<object[]>> RecordChangeDetailReport(ReportContext ctx)
    {
        // Rows are listed for every update, whatever its module. Price and cost are blank unless
        // the stored JSON holds those keys as numbers.
        var rows = await ctx.Db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == AuditAction.Update)
            .Select(a => new { a.Timestamp, a.UserId, a.RecordType, a.RecordId, a.OldValues, a.NewValues })
            .ToListAsync(ctx.Ct);

        var users = await ctx.UserNames();

        // Only active products are looked up. Changes to other records show as "#" plus the record
        // id.
        var names = await ctx.Db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new { p.Id, p.Name })
            .ToDictionaryAsync(p => p.Id, p => p.Name, ctx.Ct);

        // The date filter runs in memory because it tests the local-time date of each UTC
        // timestamp. The whole matching audit set is loaded first.
        var list = rows.Where(a => ctx.InDate(a.Timestamp.ToLocalTime()))
            .Select(a => new
            {
                a,
                op = JsonDecimal(a.OldValues, "Price"),
                np = JsonDecimal(a.NewValues, "Price"),
                oc = JsonDecimal(a.OldValues, "Cost"),
                nc = JsonDecimal(a.NewValues, "Cost")
            })
            .OrderByDescending(x => x.a.Timestamp);

        return list.Select(x => ReportContext.Row(
            x.a.Timestamp.ToLocalTime(),
            x.a.UserId is { } u ? users.GetValueOrDefault(u) : null,
            x.a.RecordType == nameof(Product) && names.GetValueOrDefault(x.a.RecordId) is { } n ? n : "#" + x.a.RecordId,
            x.op,
            x.np,
            x.oc,
            x.nc));
    }

    internal static async Task<IEnumerable<object[]>> UserPerformanceReport(ReportContext ctx)
    {
        var sales = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(s => !s.IsDisabled)
            .Select(s => new
            {
                s.IssueDate,
                s.Status,
                s.SalesPersonUserId,
                s.NetTotal,
                s.VoidedByUserId
            })
            .ToListAsync(ctx.Ct);

        var returns = await ctx.Db.SalesReturns.AsNoTracking()
            .Select(r => new { r.ReturnDate, r.CreatedByUserId, r.RefundAmount })
            .ToListAsync(ctx.Ct);

        var users = await ctx.UserNames();

        var salesList = sales.Where(s => ctx.InDate(s.IssueDate)).ToList();
        var returnsList = returns.Where(r => ctx.InDate(r.ReturnDate)).ToList();

        // The rows cover everyone who either sold or processed a return in the range, sorted by
        // user id. Returns with no creator are not counted under any user.
        var ids = salesList.Select(s => s.SalesPersonUserId)
            .Concat(returnsList.Where(r => r.CreatedByUserId != null).Select(r => r.CreatedByUserId!.Value))
            .Distinct()
            .Order()
            .ToList();

        var rows = new List<object[]>();
        foreach (var id in ids)
        {
            var mySales = salesList.Where(s => s.SalesPersonUserId == id && s.Status != SalesInvoiceStatus.Voided).ToList();
            // A void is credited to the user who voided it, or to the salesperson when no voider
            // is recorded. It can count for someone who made no sales in the range.
            var myVoids = salesList.Where(s => s.Status == SalesInvoiceStatus.Voided && (s.VoidedByUserId ?? s.SalesPersonUserId) == id).ToList();
            var myReturns = returnsList.Where(r => r.CreatedByUserId == id).ToList();

            rows.Add(ReportContext.Row(
                users.GetValueOrDefault(id) ?? "#" + id,
                mySales.Count,
                mySales.Sum(s => s.NetTotal),
                myVoids.Count,
                myVoids.Sum(s => s.NetTotal),
                myReturns.Count,
                myReturns.Sum(r => r.RefundAmount),
                ReportContext.Pct(myVoids.Count, mySales.Count)));
        }

        return rows;
    }

    /// <summary>
    /// Compares the first day of the pay month against the range, so a month counts only if its 1st
    /// falls inside. With FromDate on the 15th, that month is left out, and a month whose 1st
    /// equals ToDate is kept.
    /// </summary>
#if LEGACY_DUPLICATE // repeats InPeriod of StaffReports.cs
    private static bool InPeriod(ReportContext ctx, int year, int month) =>
        (ctx.P.FromDate is null || new DateOnly(year, month, 1) >= ctx.P.FromDate) &&
        (ctx.P.ToDate is null || new DateOnly(year, month, 1) <= ctx.P.ToDate);
#endif

    /// <summary>
    /// Returns null for empty text, malformed JSON, a non-object root, a missing key or a
    /// non-numeric value. A bad audit entry therefore yields a blank cell instead of failing the
    /// whole report.
    /// </summary>
    private static decimal? JsonDecimal(string? json, string key)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDecimal()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
