/*
 * Builds the audit, user, role, employee, attendance, payroll, loan and review report definitions,
 * each pairing column layouts with an async row producer that receives a ReportContext. Each
 * producer runs untracked queries, pulls the rows into memory with ToListAsync, then resolves
 * names, searches, groups, totals and sorts in LINQ to Objects before emitting ReportContext.Row
 * arrays. Audit reports share one date- and user-filtered query over audit entries, and several
 * reports share a user-id-to-username dictionary loaded per call. Price-change rows read numeric
 * values out of stored JSON snapshots, and payroll reports keep a salary row when its year and
 * month overlap the requested range.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Audit, staff and HR/payroll reports.</summary>
internal static partial class StaffReports
{
    /// <summary>
    /// Group name passed as the second argument of every definition below.
    /// </summary>
    private const string G = "Staff";

    /// <summary>
    /// An iterator, so definitions are built one at a time as the caller enumerates; the row
    /// lambdas query nothing until they are invoked with a context.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        // Search is applied after user ids are turned into usernames, because names come from a
        // separate dictionary; it matches username, module or record type, but not the action.
        yield return R.Def("aud.log", G, PermissionModule.Audit).F(ReportFilterKind.FromTo, ReportFilterKind.Search).Cols(C.Time("DateTime"), C.Text("User"), C.Text("Module"), C.Code("Action"), C.Text("RecordType"), C.Int("RecordId", false)).Rows(async ctx =>
        {
            // An empty search keeps every row; unlike Matches, this local check neither trims the
            // search text nor treats whitespace-only text as empty.
            bool keep(string t) => string.IsNullOrEmpty(ctx.P.Search) || t.Contains(ctx.P.Search, StringComparison.OrdinalIgnoreCase);
            // Sorting newest first happens on the materialised list, after the query has run.
            var entries = (await AuditQuery(ctx).Select(a => new { a.Timestamp, a.UserId, Module = a.Module.ToString(), a.Action, a.RecordType, a.RecordId }).ToListAsync().ConfigureAwait(false)).OrderByDescending(a => a.Timestamp).ToList();
            var users = await UserNames(ctx).ConfigureAwait(false);
            // Entries with no user id, or whose id has no User row, show "—" and can still be
            // found by searching for that character.
            return entries.Select(a => new { a.Timestamp, User = a.UserId.HasValue && users.TryGetValue(a.UserId.Value, out var u) ? u : "—", a.Module, Action = a.Action.ToString(), a.RecordType, a.RecordId }).Where(a => keep(a.User) || keep(a.Module) || keep(a.RecordType)).Select(a => ReportContext.Row(a.Timestamp, a.User, a.Module, a.Action, a.RecordType, a.RecordId));
        });
        // One row per distinct user id; all entries with a null user id fall into a single "—"
        // row.
        yield return R.Def("aud.byUser", G, PermissionModule.Audit).F(ReportFilterKind.FromTo).Cols(C.Text("User"), C.Int("Created", true), C.Int("Updated", true), C.Int("Deleted", true), C.Int("Total", true)).Rows(async ctx =>
        {
            var entries = await AuditQuery(ctx).Select(a => new { a.UserId, a.Action }).ToListAsync().ConfigureAwait(false);
            var users = await UserNames(ctx).ConfigureAwait(false);
            // Total counts every action, so it can exceed the three columns: 3 creates, 1 update
            // and 2 other actions give Total 6. Index 4 is Total, unboxed as int because Count
            // returned it.
            return entries.GroupBy(a => a.UserId).Select(g => ReportContext.Row(g.Key.HasValue && users.TryGetValue(g.Key.Value, out var u) ? u : "—", g.Count(e => e.Action == AuditAction.Create), g.Count(e => e.Action == AuditAction.Update), g.Count(e => e.Action == AuditAction.Delete), g.Count())).OrderByDescending(r => (int)r[4]);
        });
        yield return R.Def("aud.deletes", G, PermissionModule.Audit).F(ReportFilterKind.FromTo, ReportFilterKind.Search).Cols(C.Time("DateTime"), C.Text("User"), C.Text("Module"), C.Text("RecordType"), C.Int("RecordId", false)).Rows(async ctx =>
        {
            bool keep(string t) => string.IsNullOrEmpty(ctx.P.Search) || t.Contains(ctx.P.Search, StringComparison.OrdinalIgnoreCase);
            // Debit and credit note creations are listed alongside plain deletes.
            var entries = (await AuditQuery(ctx).Where(a => a.Action == AuditAction.Delete || a.Action == AuditAction.DebitNoteCreated || a.Action == AuditAction.CreditNoteCreated).Select(a => new { a.Timestamp, a.UserId, Module = a.Module.ToString(), a.RecordType, a.RecordId }).ToListAsync().ConfigureAwait(false)).OrderByDescending(a => a.Timestamp).ToList();
            var users = await UserNames(ctx).ConfigureAwait(false);
            return entries.Select(a => new { a.Timestamp, User = a.UserId.HasValue && users.TryGetValue(a.UserId.Value, out var u) ? u : "—", a.Module, a.RecordType, a.RecordId }).Where(a => keep(a.User) || keep(a.Module) || keep(a.RecordType)).Select(a => ReportContext.Row(a.Timestamp, a.User, a.Module, a.RecordType, a.RecordId));
        });
        yield return R.Def("aud.priceChanges", G, PermissionModule.Audit).F(ReportFilterKind.FromTo, ReportFilterKind.Search).Cols(C.Time("DateTime"), C.Text("User"), C.Text("Product"), C.Money("OldPrice", false), C.Money("NewPrice", false), C.Money("OldCost", false), C.Money("NewCost", false)).Rows(async ctx =>
        {
            // Only Product updates are read; the product id is the audit entry's RecordId.
            var entries = await AuditQuery(ctx).Where(a => a.RecordType == nameof(Product) && a.Action == AuditAction.Update).Select(a => new { a.Timestamp, a.UserId, EntityId = a.RecordId, a.OldValuesJson, a.NewValuesJson }).ToListAsync().ConfigureAwait(false);
            var users = await UserNames(ctx).ConfigureAwait(false);
            // Every product is loaded so names resolve even when the search later discards most
            // entries.
            var products = await Query<Product>(ctx.Db).Select(p => new { p.Id, p.Name }).ToListAsync().ConfigureAwait(false);
            var pName = products.ToDictionary(p => p.Id, p => p.Name);
            bool keep(string t) => string.IsNullOrEmpty(ctx.P.Search) || t.Contains(ctx.P.Search, StringComparison.OrdinalIgnoreCase);
            // An entry is kept when its new sale or cost price is present and differs from the old
            // one: old SalePrice 10, new 12 and no CostPrice in either snapshot is kept and shows
            // 10, 12, 0, 0. A nullable comparison treats a missing old value as different, so a
            // new price of 12 with no old price is kept and shown with old 0.
            return from a in entries select new { a, op = Num(a.OldValuesJson, "SalePrice"), np = Num(a.NewValuesJson, "SalePrice"), oc = Num(a.OldValuesJson, "CostPrice"), nc = Num(a.NewValuesJson, "CostPrice") } into x where (x.np.HasValue && x.np != x.op) || (x.nc.HasValue && x.nc != x.oc) orderby x.a.Timestamp descending let user = x.a.UserId.HasValue && users.TryGetValue(x.a.UserId.Value, out var u) ? u : "—" let product = pName.TryGetValue(x.a.EntityId, out var pn) ? pn : "—" where keep(user) || keep(product) select ReportContext.Row(x.a.Timestamp, user, product, x.op ?? 0m, x.np ?? 0m, x.oc ?? 0m, x.nc ?? 0m);
        });
        yield return R.Def("aud.voidsReturns", G, PermissionModule.Audit).F(ReportFilterKind.FromTo).Cols(C.Text("User"), C.Int("Sales", true), C.Money("SalesValue", true), C.Int("Voids", true), C.Money("VoidValue", true), C.Int("Returns", true), C.Money("ReturnValue", true), C.Pct("VoidRate")).Rows(async ctx =>
        {
            // The period's completed and voided (cancelled) invoices; held and draft carts are no sale, and a voided one counts only as a void.
            var sales = await Query<SalesInvoice>(ctx.Db).Where(s => s.InvoiceDate >= ctx.From && s.InvoiceDate < ctx.To && (s.Status == SalesInvoiceStatus.Completed || s.Status == SalesInvoiceStatus.Cancelled)).Select(s => new { s.SalesPersonUserId, s.Status, s.VoidedByUserId, GrandTotal = s.NetTotal }).ToListAsync().ConfigureAwait(false);
            // Returns are the sales returns dated in the period, credited to CreatedByUserId (the
            // user who recorded them) at their refund amount, one per return document.
            var returns = await Query<SalesReturn>(ctx.Db).Where(r => r.ReturnDate >= ctx.From && r.ReturnDate < ctx.To).Select(r => new { r.CreatedByUserId, ReturnedTotal = r.RefundAmount }).ToListAsync().ConfigureAwait(false);
            // Rows are built only for users in this dictionary, so activity whose user id has no
            // User row is left out.
            var users = await UserNames(ctx).ConfigureAwait(false);
            // Cancelled invoices are not sales; a lookup returns an empty sequence for an absent
            // key, so the loop below indexes it without checking.
            var soldBy = sales.Where(s => s.Status != SalesInvoiceStatus.Cancelled).ToLookup(s => s.SalesPersonUserId);
            // Voids are credited to the voiding user, not the salesperson, and any fetched invoice
            // with a voiding user counts here whatever its status.
            var voidedBy = sales.Where(s => s.VoidedByUserId.HasValue).ToLookup(s => s.VoidedByUserId!.Value);
            var returnedBy = returns.Where(r => r.CreatedByUserId.HasValue).ToLookup(r => r.CreatedByUserId!.Value);
            var rows = new List<object[]>();
            foreach (var (id, name) in users)
            {
                var sold = soldBy[id];
                var voided = voidedBy[id];
                var returned = returnedBy[id];
                int salesCount = sold.Count(), voidCount = voided.Count(), returnCount = returned.Count();
                // Users with no sales, voids or returns in the period are skipped.
                if (salesCount == 0 && voidCount == 0 && returnCount == 0) continue;
                // VoidRate is voids per 100 of the user's non-cancelled sales, rounded to one
                // decimal: 2 voids against 40 sales give 5.0. Math.Max keeps the divisor at least
                // 1, so 3 voids with no sales give 300.0.
                rows.Add(ReportContext.Row(name, salesCount, sold.Sum(s => s.GrandTotal), voidCount, voided.Sum(s => s.GrandTotal), returnCount, returned.Sum(r => r.ReturnedTotal), voidCount == 0 ? 0.0 : Math.Round(voidCount * 100.0 / Math.Max(salesCount, 1), 1)));
            }
            // Sorted by VoidValue (index 4); the cast must match the type the Sum produced.
            return rows.OrderByDescending(r => (decimal)r[4]);
        });
        // No date filter applies; an inactive user shows Inactive even while locked, and an active
        // user counts as Locked only while LockoutEndUtc is later than the current UTC time.
        yield return R.Def("aud.users", G, PermissionModule.Users).Cols(C.Text("Username"), C.Text("FullName"), C.Text("Role"), C.Code("Status"), C.Time("LastLogin"), C.Int("FailedLogins", false)).Rows(async ctx => from u in await Query<User>(ctx.Db).Select(u => new { u.Username, u.FullName, Role = u.Role != null ? u.Role.Name : "—", u.IsActive, u.LastLoginAt, u.LockoutEndUtc, u.FailedLoginAttempts }).ToListAsync().ConfigureAwait(false) where ctx.P.Matches(u.Username) || ctx.P.Matches(u.FullName) || ctx.P.Matches(u.Role) orderby u.Username select ReportContext.Row(u.Username, u.FullName, u.Role, u.IsActive ? (u.LockoutEndUtc is { } end && end > DateTime.UtcNow ? "Locked" : "Active") : "Inactive", u.LastLoginAt, u.FailedLoginAttempts));
        yield return R.Def("aud.roleAccess", G, PermissionModule.Roles).Cols(C.Text("Role"), C.Text("Module"), C.Code("View"), C.Code("Add"), C.Code("Edit"), C.Code("Delete"), C.Code("Approve"), C.Code("Print"), C.Code("Export")).Rows(async ctx =>
        {
            // Permissions without a role get an empty role name and sort ahead of named roles; the
            // CanAdd flag fills the Add column.
            var perms = await Query<Permission>(ctx.Db).Select(p => new { Role = p.Role != null ? p.Role.Name : "", p.Module, p.CanView, CanCreate = p.CanAdd, p.CanEdit, p.CanDelete, p.CanApprove, p.CanPrint, p.CanExport }).ToListAsync().ConfigureAwait(false);
            return perms.OrderBy(p => p.Role).ThenBy(p => p.Module).Select(p => ReportContext.Row(p.Role, p.Module, YesNo(p.CanView), YesNo(p.CanCreate), YesNo(p.CanEdit), YesNo(p.CanDelete), YesNo(p.CanApprove), YesNo(p.CanPrint), YesNo(p.CanExport)));
        });
        // Lists every employee regardless of date range; inactive employees are labelled Left.
        yield return R.Def("stf.employees", G, PermissionModule.Employees).Cols(C.Text("Code"), C.Text("Employee"), C.Text("Designation"), C.Text("Department"), C.Text("Phone"), C.Date("JoiningDate"), C.Money("BasicSalary", true), C.Code("Status")).Rows(async ctx => from e in await Query<Employee>(ctx.Db).Select(e => new { e.Code, Name = e.FullName, e.Designation, e.Department, e.Phone, JoiningDate = e.DateOfJoining, Salary = e.BasicSalary, e.IsActive }).ToListAsync().ConfigureAwait(false) where ctx.P.Matches(e.Code) || ctx.P.Matches(e.Name) || ctx.P.Matches(e.Designation) || ctx.P.Matches(e.Department) || ctx.P.Matches(e.Phone) orderby e.Name select ReportContext.Row(e.Code, e.Name, e.Designation, e.Department, e.Phone, e.JoiningDate, e.Salary, e.IsActive ? "Active" : "Left"));
        yield return R.Def("stf.attendance", G, PermissionModule.HR).F(ReportFilterKind.FromTo, ReportFilterKind.Employee).Cols(C.Text("Employee"), C.Int("Present", true), C.Int("HalfDay", true), C.Int("Absent", true), C.Int("Leave", true), C.Int("Holiday", true), C.Pct("AttendancePct")).Rows(async ctx =>
        {
            // Only employees with at least one attendance record in the range appear; the employee
            // filter is skipped when no EmployeeId is given.
            var rows = await Query<EmployeeAttendance>(ctx.Db).Where(a => a.AttendanceDate >= ctx.From && a.AttendanceDate < ctx.To && (ctx.P.EmployeeId == null || a.EmployeeId == ctx.P.EmployeeId)).Select(a => new { a.EmployeeId, Name = a.Employee!.FullName, a.Status }).ToListAsync().ConfigureAwait(false);
            return rows.GroupBy(a => a.EmployeeId).Select(g =>
            {
                int count(AttendanceStatus s) => g.Count(b => b.Status == s);
                var present = count(AttendanceStatus.Present);
                var half = count(AttendanceStatus.HalfDay);
                var absent = count(AttendanceStatus.Absent);
                var leave = count(AttendanceStatus.Leave);
                var holiday = count(AttendanceStatus.Holiday);
                // Holidays are excluded from the days counted toward the percentage.
                var marked = present + half + absent + leave;
                // A half day counts as half present: 18 present, 2 half, 1 absent and 1 leave give
                // 19 of 22, which is 86.4. With no marked days the percentage is 0.
                var pct = marked == 0 ? 0.0 : Math.Round((present + 0.5 * half) * 100.0 / marked, 1);
                // The name is taken from the group's first record, since every record in it
                // belongs to one employee.
                return ReportContext.Row(g.First().Name, present, half, absent, leave, holiday, pct);
            }).OrderBy(r => (string)r[0]);
        });
        yield return R.Def("stf.payroll", G, PermissionModule.PayrollView).F(ReportFilterKind.FromTo, ReportFilterKind.Employee).Cols(C.Text("Month"), C.Text("Employee"), C.Money("BasicSalary", true), C.Money("Allowances", true), C.Money("Deductions", true), C.Money("NetSalary", true), C.Code("Status"), C.Date("PaidDate")).Rows(async ctx =>
        {
            // The period test runs in memory through InPeriod, so all salary rows for the chosen
            // employee, or for everyone, are loaded first.
            var entries = await Query<SalaryPayment>(ctx.Db).Where(p => ctx.P.EmployeeId == null || p.EmployeeId == ctx.P.EmployeeId).Select(p => new { Year = p.PeriodYear, Month = p.PeriodMonth, Name = p.Employee!.FullName, p.BasicSalary, p.Allowances, p.Deductions, p.NetSalary, p.Status, p.PaidDate }).ToListAsync().ConfigureAwait(false);
            // The month label joins the year and two-digit month with a hyphen, so month 3 reads
            // 03; any status other than Paid shows Unpaid.
            return entries.Where(p => InPeriod(ctx, p.Year, p.Month)).OrderBy(p => p.Year).ThenBy(p => p.Month).ThenBy(p => p.Name).Select(p => ReportContext.Row(p.Year + "-" + p.Month.ToString("00"), p.Name, p.BasicSalary, p.Allowances, p.Deductions, p.NetSalary, p.Status == SalaryPaymentStatus.Paid ? "Paid" : "Unpaid", p.PaidDate));
        });
        yield return R.Def("stf.payrollMonthly", G, PermissionModule.PayrollView).F(ReportFilterKind.FromTo).Cols(C.Text("Month"), C.Int("Employees", false), C.Money("BasicSalary", true), C.Money("Allowances", true), C.Money("Deductions", true), C.Money("NetSalary", true), C.Money("Paid", true), C.Money("Unpaid", true)).Rows(async ctx =>
        {
            var entries = await Query<SalaryPayment>(ctx.Db).Select(p => new { Year = p.PeriodYear, Month = p.PeriodMonth, p.EmployeeId, p.BasicSalary, p.Allowances, p.Deductions, p.NetSalary, p.Status }).ToListAsync().ConfigureAwait(false);
            // Groups sort by their label string, which follows calendar order while years share a
            // digit count. Employees counts distinct employee ids, and Paid plus Unpaid always
            // equals the month's NetSalary.
            return (from p in entries where InPeriod(ctx, p.Year, p.Month) group p by p.Year + "-" + p.Month.ToString("00") into g orderby g.Key select ReportContext.Row(g.Key, g.Select(e => e.EmployeeId).Distinct().Count(), g.Sum(p => p.BasicSalary), g.Sum(p => p.Allowances), g.Sum(p => p.Deductions), g.Sum(p => p.NetSalary), g.Where(p => p.Status == SalaryPaymentStatus.Paid).Sum(p => p.NetSalary), g.Where(p => p.Status != SalaryPaymentStatus.Paid).Sum(p => p.NetSalary)));
        });
        yield return R.Def("stf.loans", G, PermissionModule.EmployeeLoans).F(ReportFilterKind.Employee).Cols(C.Text("Employee"), C.Date("LoanDate"), C.Money("LoanAmount", true), C.Money("Installment", false), C.Money("Repaid", true), C.Money("Remaining", true), C.Code("Status")).Rows(async ctx =>
        {
            // Loans are not date-filtered. Repaid is derived in the query as LoanAmount minus
            // RemainingBalance, so a loan of 5000 with 1800 remaining shows Repaid 3200.
            var loans = await Query<EmployeeLoan>(ctx.Db).Where(l => ctx.P.EmployeeId == null || l.EmployeeId == ctx.P.EmployeeId).Select(l => new { Name = l.Employee!.FullName, l.LoanDate, l.LoanAmount, l.MonthlyInstallment, RepaidAmount = l.LoanAmount - l.RemainingBalance, l.Status }).ToListAsync().ConfigureAwait(false);
            // Remaining is recomputed from Repaid, which gives back RemainingBalance: 5000 minus
            // 3200 is 1800.
            return loans.OrderBy(l => l.Status).ThenBy(l => l.Name).Select(l => ReportContext.Row(l.Name, l.LoanDate, l.LoanAmount, l.MonthlyInstallment, l.RepaidAmount, l.LoanAmount - l.RepaidAmount, l.Status.ToString()));
        });
        yield return R.Def("stf.reviews", G, PermissionModule.EmployeeReviews).F(ReportFilterKind.FromTo, ReportFilterKind.Employee).Cols(C.Date("Date"), C.Text("Employee"), C.Int("Rating", false), C.Text("Reviewer"), C.Text("Comments")).Rows(async ctx =>
        {
            var reviews = await Query<EmployeePerformanceReview>(ctx.Db).Where(r => r.ReviewDate >= ctx.From && r.ReviewDate < ctx.To && (ctx.P.EmployeeId == null || r.EmployeeId == ctx.P.EmployeeId)).Select(r => new { r.ReviewDate, Name = r.Employee!.FullName, r.Rating, Reviewer = r.ReviewerUserId, r.Comments }).ToListAsync().ConfigureAwait(false);
            var users = await UserNames(ctx).ConfigureAwait(false);
            // Reviewers with no matching User row show "—".
            return reviews.OrderByDescending(r => r.ReviewDate).Select(r => ReportContext.Row(r.ReviewDate, r.Name, r.Rating, users.TryGetValue(r.Reviewer, out var n) ? n : "—", r.Comments));
        });
    }

    private static string YesNo(bool b) => b ? "Yes" : "No";

    /// <summary>An untracked query over one table of the context.</summary>
    private static IQueryable<T> Query<T>(DbContext db) where T : class => db.Set<T>().AsNoTracking();

    /// <summary>True when no search text is set, or when <paramref name="text"/> holds it (case-insensitive).</summary>
    private static bool Matches(this ReportParametersDto p, string? text) =>
        string.IsNullOrWhiteSpace(p.Search) || (text?.Contains(p.Search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Tests whether a stored pay month overlaps the report range, treating To as exclusive.
    /// </summary>
    private static bool InPeriod(ReportContext ctx, int year, int month)
    {
        // Clamping keeps stored months outside 1–12 from making the DateTime constructor throw.
        var first = new DateTime(year, Math.Clamp(month, 1, 12), 1);
        // A month is kept if it starts before To and ends after From: with From on day 15 of month
        // 3 and To on day 1 of month 5, months 3 and 4 are kept and month 5 is not.
        return first < ctx.To && first.AddMonths(1) > ctx.From;
    }

    /// <summary>
    /// Shared base for every audit report, returned as a query so callers can add conditions before
    /// it runs.
    /// </summary>
    private static IQueryable<AuditLogEntry> AuditQuery(ReportContext ctx)
    {
        // Audit timestamps are compared against the UTC bounds, unlike the other reports, which
        // use From and To.
        var q = ctx.Db.AuditLogEntries.AsNoTracking().Where(a => a.Timestamp >= ctx.FromUtc && a.Timestamp < ctx.ToUtc);
        if (ctx.P.UserId is { } u) q = q.Where(a => a.UserId == u);
        return q;
    }

    /// <summary>
    /// Loads every user's id and username in one round trip; each report calls it separately.
    /// </summary>
    private static async Task<Dictionary<int, string>> UserNames(ReportContext ctx) => (await Query<User>(ctx.Db).Select(u => new { u.Id, u.Username }).ToListAsync().ConfigureAwait(false)).ToDictionary(u => u.Id, u => u.Username);

    /// <summary>
    /// Reads one numeric property from a JSON object and returns null for blank text, a non-object
    /// root, a missing property, a non-numeric value or malformed JSON.
    /// </summary>
    private static decimal? Num(string? json, string property)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(property, out var v)) return null;
            // Property names match case-sensitively; string values parse with invariant culture
            // and any number style, so "1,250.00" becomes 1250.
            return v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDecimal(),
                JsonValueKind.String when decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }
}
