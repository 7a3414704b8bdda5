/*
 * Builds three staff reports. Each one loads a user-id-to-name map with UserNames, runs a
 * no-tracking database query and materializes it. It then sorts and shapes the rows in memory as
 * object arrays, so a reviewer or user id with no name in the map gets a fallback label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class StaffReports
{
    public static async Task<IEnumerable<object[]>> StaffReviews(ReportContext ctx)
    {
        var users = await UserNames(ctx);

        var q = ctx.Db.EmployeePerformanceReviews.AsNoTracking()
            .Where(r => r.ReviewDate >= ctx.From && r.ReviewDate < ctx.To);
        // The filter applies only when EmployeeId has a value; otherwise reviews for all employees
        // in the range are kept.
        if (ctx.P.EmployeeId is int eid) q = q.Where(r => r.EmployeeId == eid);

        var rows = await q.Select(r => new { r.ReviewDate, r.Employee.FullName, r.Rating, r.ReviewerUserId, r.Comments })
                          .ToListAsync(ctx.Ct);

        // A missing reviewer id or an id absent from the map shows "—", and so does a null
        // comment.
        return rows.OrderBy(r => r.ReviewDate).Select(r => new object[]
        {
            r.ReviewDate,
            r.FullName,
            r.Rating,
            r.ReviewerUserId is int uid && users.TryGetValue(uid, out var u) ? u : "—",
            r.Comments ?? "—"
        });
    }

    public static async Task<IEnumerable<object[]>> StaffActions(ReportContext ctx)
    {
        var users = await UserNames(ctx);

        var rows = await AuditQuery(ctx).Select(a => new { a.UserId, a.Action })
                                        .ToListAsync(ctx.Ct);

        // A null UserId forms its own group labelled "System". The last column counts every
        // action, so it can exceed the three counts beside it. For example, 2 creates, 1 delete
        // and 1 other action give [name, 2, 0, 1, 4].
        return rows.GroupBy(a => a.UserId).Select(g => new object[]
        {
            g.Key is int uid && users.TryGetValue(uid, out var u) ? u : (object)"System",
            g.Count(x => x.Action == AuditAction.Create),
            g.Count(x => x.Action == AuditAction.Update),
            g.Count(x => x.Action == AuditAction.Delete),
            g.Count()
        }).OrderByDescending(r => (int)r[4]);
    }

    public static async Task<IEnumerable<object[]>> StaffSensitive(ReportContext ctx)
    {
        var users = await UserNames(ctx);

        // Only Delete actions are kept. An unknown or null user shows as "?".
        var rows = await AuditQuery(ctx)
            .Where(a => a.Action == AuditAction.Delete)
            .Select(a => new { a.Timestamp, a.UserId, a.Module, a.RecordType, a.RecordId })
            .ToListAsync(ctx.Ct);

        return rows.OrderBy(a => a.Timestamp).Select(a => new object[]
        {
            a.Timestamp,
            a.UserId is int uid && users.TryGetValue(uid, out var u) ? u : "?",
            a.Module,
            a.RecordType,
            a.RecordId
        });
    }
}
