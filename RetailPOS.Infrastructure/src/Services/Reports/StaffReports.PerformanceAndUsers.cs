/*
 * Builds two staff reports from untracked database reads: per-user sales performance within the
 * context's date window, and a list of user accounts with a derived status. Each loads its data
 * into memory first, then shapes rows with ReportContext.Row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

internal static partial class StaffReports
{
    public static async Task<IEnumerable<object[]>> PerformanceAsync(ReportContext ctx)
    {
        var users = await UserNames(ctx);
        // The void condition is ORed in so voided invoices are fetched whatever their status,
        // letting voids be counted while only Paid or PartiallyPaid invoices count as sales.
        var sales = await ctx.Db.SalesInvoices.AsNoTracking()
            .Where(s => s.InvoiceDate >= ctx.From && s.InvoiceDate < ctx.To
                        && (s.Status == SalesInvoiceStatus.Paid || s.Status == SalesInvoiceStatus.PartiallyPaid
                            || s.VoidedByUserId != null))
            .Select(s => new { s.SalesPersonUserId, s.Status, s.VoidedByUserId, s.NetTotal })
            .ToListAsync(ctx.Ct);
        var returns = await ctx.Db.SalesReturns.AsNoTracking()
            .Where(r => r.ReturnDate >= ctx.From && r.ReturnDate < ctx.To)
            .Select(r => new { r.CreatedByUserId, r.RefundAmount })
            .ToListAsync(ctx.Ct);

        // A user gets one row if they sold, voided or recorded a return in the window; returns
        // with no creator are left out.
        var cashierIds = sales.Where(s => s.Status == SalesInvoiceStatus.Paid || s.Status == SalesInvoiceStatus.PartiallyPaid)
            .Select(s => s.SalesPersonUserId)
            .Concat(sales.Where(s => s.VoidedByUserId.HasValue).Select(s => s.VoidedByUserId.Value))
            .Concat(returns.Where(r => r.CreatedByUserId.HasValue).Select(r => r.CreatedByUserId.Value))
            .Distinct();

        // Rows are sorted by net sales descending, which is index 4 of each row.
        return cashierIds.Select(id =>
            {
                uint invoices = 0, returnDocs = 0, voids = 0;
                decimal net = 0, refunds = 0;
                foreach (var s in sales.Where(s => s.SalesPersonUserId == id
                    && (s.Status == SalesInvoiceStatus.Paid || s.Status == SalesInvoiceStatus.PartiallyPaid)))
                {
                    invoices++;
                    net += s.NetTotal;
                }
                foreach (var s in sales.Where(s => s.VoidedByUserId == id))
                    voids++;
                foreach (var r in returns.Where(r => r.CreatedByUserId == id))
                {
                    returnDocs++;
                    refunds += r.RefundAmount;
                }
                // Unknown ids show as "#" plus the id. The average is net divided by invoice count
                // and is zero when there are no invoices, so net 300 over 3 invoices gives 100.
                // The last column is net minus refunds.
                return ReportContext.Row(
                    users.GetValueOrDefault(id, $"#{id}"),
                    invoices, returnDocs, voids, net, refunds,
                    invoices == 0 ? 0m : net / invoices,
                    net - refunds);
            })
            .OrderByDescending(r => (decimal)r[4]);
    }

    public static async Task<IEnumerable<object[]>> UsersListAsync(ReportContext ctx)
    {
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Username, u.FullName, Role = u.Role.Name, u.IsActive, u.LockoutEndUtc, u.LastLoginAt, u.FailedLoginAttempts })
            .ToListAsync(ctx.Ct);

        // Inactive takes precedence over Locked, and Locked holds only while the lockout end is
        // after the current UTC time; a null lockout end compares false and gives Active.
        return users.OrderBy(u => u.Username)
            .Select(u => ReportContext.Row(u.Username, u.FullName, u.Role,
                !u.IsActive ? "Inactive" : (u.LockoutEndUtc > DateTime.UtcNow ? "Locked" : "Active"),
                u.LastLoginAt, u.FailedLoginAttempts));
    }
}
