/*
 * Builds the Accounts group of report definitions. Each definition reads journal line facts
 * through the report context, groups them in memory, and returns rows in the order of its declared
 * columns. Amounts are shown with NaturalBalance's sign rule, so accounts read positive in their
 * normal direction. Most reports take lines between ctx.From and ctx.To. The balances and activity
 * reports take lines with no start date, and the manual journals report also queries journal
 * entries directly. ByAccount supplies the rows for both the income and the expense breakdowns.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>Accounts reports. Journal-driven — no invoice dependency.</summary>
internal static class AccountReports
{
    /// <summary>
    /// Group name passed to every definition built in All.
    /// </summary>
    private const string G = "Accounts";

    /// <summary>
    /// Natural-sign balance: Asset/Expense (debit minus credit), Liability/Income/CapitalEquity
    /// (credit minus debit) — so every account reads "how big is this bucket".
    /// </summary>
    internal static decimal NaturalBalance(AccountType type, decimal debit, decimal credit)
        => type is AccountType.Asset or AccountType.Expense ? debit - credit : credit - debit;

    /// <summary>
    /// A new array of definitions is built on each call, and their row delegates run only when a
    /// report is executed.
    /// </summary>
    public static IEnumerable<ReportDefinition> All() => new[]
    {
        R.Def("acc.balances", G, PermissionModule.Reports).F(ReportFilterKind.AsOfDate)
            .Cols(C.Text("Code"), C.Text("Account"), C.Code("Type"), C.Money("Debit"), C.Money("Credit"), C.Money("Balance", false))
            .Rows(async ctx =>
            {
                // No start date is passed, unlike the date-range reports, so the totals are
                // cumulative up to ctx.AsOfEnd.
                var lines = await ctx.JournalLinesAsync(null, ctx.AsOfEnd);
                // Lines are grouped by account id, and each group's first line supplies the code,
                // name and type. Rows whose Debit (index 3) and Credit (index 4) are both zero are
                // dropped.
                return lines.GroupBy(l => l.AccountId).OrderBy(g => g.First().AccountCode).Select(g =>
                {
                    var a = g.First(); var dr = g.Sum(l => l.Debit); var cr = g.Sum(l => l.Credit);
                    // For example, debit 500 and credit 200 give a balance of 300 for an Asset but
                    // -300 for a Liability.
                    return ReportContext.Row(a.AccountCode, a.AccountName, a.AccountType.ToString(), dr, cr, AccountReports.NaturalBalance(a.AccountType, dr, cr));
                }).Where(r => (decimal)r[3]! != 0 || (decimal)r[4]! != 0);
            }),

        R.Def("acc.activity", G, PermissionModule.Accounts).F(ReportFilterKind.DateRange)
            .Cols(C.Text("Code"), C.Text("Account"), C.Code("Type"),
                  C.Money("Opening", false), C.Money("Debit"), C.Money("Credit"), C.Money("Closing", false))
            .Rows(async ctx =>
            {
                // Lines are fetched up to ctx.To with no start date, so the lines before ctx.From
                // can form the opening balance.
                var lines = await ctx.JournalLinesAsync(null, ctx.To);
                return lines.GroupBy(l => l.AccountId).OrderBy(g => g.First().AccountCode).Select(g =>
                {
                    var a = g.First();
                    // Each account's lines are split at ctx.From: earlier ones make up Opening and
                    // the rest are the period's movement.
                    var pre = g.Where(l => l.Date < ctx.From).ToList();
                    var inP = g.Where(l => l.Date >= ctx.From).ToList();
                    var opening = NaturalBalance(a.AccountType, pre.Sum(l => l.Debit), pre.Sum(l => l.Credit));
                    var dr = inP.Sum(l => l.Debit); var cr = inP.Sum(l => l.Credit);
                    // Closing is recomputed from the combined sums. For example, an Income account
                    // with a prior credit of 100 and period debit 30 and credit 50 opens at 100
                    // and closes at 120. Rows are dropped only when Opening, Debit and Credit are
                    // all zero.
                    return ReportContext.Row(a.AccountCode, a.AccountName, a.AccountType.ToString(), opening, dr, cr,
                        NaturalBalance(a.AccountType, pre.Sum(l => l.Debit) + dr, pre.Sum(l => l.Credit) + cr));
                }).Where(r => (decimal)r[3]! != 0 || (decimal)r[4]! != 0 || (decimal)r[5]! != 0);
            }),

        R.Def("acc.monthlyProfit", G, PermissionModule.Reports).F(ReportFilterKind.DateRange)
            .Cols(C.Text("Month"), C.Money("Income"), C.Money("Expenses"), C.Money("NetProfit"), C.Pct("Margin"))
            .Rows(async ctx =>
            {
                // Only lines inside the range count, and only Income and Expense accounts take
                // part. Months are ordered by their MonthKey.
                var lines = await ctx.JournalLinesAsync(ctx.From, ctx.To);
                return lines.Where(l => l.AccountType is AccountType.Income or AccountType.Expense)
                    .GroupBy(l => ReportContext.MonthKey(l.Date)).OrderBy(g => g.Key).Select(g =>
                    {
                        // Income is credit minus debit and expenses are debit minus credit, which
                        // matches NaturalBalance for those types.
                        var i = g.Where(l => l.AccountType == AccountType.Income).Sum(l => l.Credit - l.Debit);
                        var x = g.Where(l => l.AccountType == AccountType.Expense).Sum(l => l.Debit - l.Credit);
                        // For example, income 1000 and expenses 800 give a net of 200, and Margin
                        // is Pct(200, 1000).
                        return ReportContext.Row(g.Key, i, x, i - x, ReportContext.Pct(i - x, i));
                    });
            }),

        R.Def("acc.incomeByAccount", G, PermissionModule.Reports).F(ReportFilterKind.DateRange)
            .Cols(C.Text("Code"), C.Text("Account"), C.Money("Amount"), C.Pct("Share"))
            .Rows(async ctx => AccountReports.ByAccount(await ctx.JournalLinesAsync(ctx.From, ctx.To), AccountType.Income)),

        R.Def("acc.expenseByAccount", G, PermissionModule.Reports).F(ReportFilterKind.DateRange)
            .Cols(C.Text("Code"), C.Text("Account"), C.Money("Amount"), C.Pct("Share"))
            .Rows(async ctx => AccountReports.ByAccount(await ctx.JournalLinesAsync(ctx.From, ctx.To), AccountType.Expense)),

        R.Def("acc.voucherSummary", G, PermissionModule.Vouchers).F(ReportFilterKind.DateRange)
            .Cols(C.Code("VoucherType"), C.Int("Vouchers"), C.Money("Debit"), C.Money("Credit"))
            .Rows(async ctx =>
            {
                var lines = await ctx.JournalLinesAsync(ctx.From, ctx.To);
                // Vouchers counts distinct entry ids, so an entry with several lines in a type
                // counts once.
                return lines.GroupBy(l => l.Type).OrderBy(g => g.Key).Select(g => ReportContext.Row(g.Key.ToString(),
                    g.Select(l => l.EntryId).Distinct().Count(), g.Sum(l => l.Debit), g.Sum(l => l.Credit)));
            }),

        R.Def("acc.unbalanced", G, PermissionModule.Vouchers).F(ReportFilterKind.DateRange)
            .Cols(C.Text("VoucherNo"), C.Date("Date"), C.Code("VoucherType"), C.Text("Description"),
                  C.Money("Debit"), C.Money("Credit"), C.Money("Difference"))
            .Rows(async ctx =>
            {
                // Lines are grouped per entry, and an entry is listed when its debit and credit
                // differ by 0.01 or more. For example, 100 against 99.995 is skipped. Difference
                // is positive when debits are larger.
                var lines = await ctx.JournalLinesAsync(ctx.From, ctx.To);
                return lines.GroupBy(l => l.EntryId).Select(g => new
                    { f = g.First(), dr = g.Sum(l => l.Debit), cr = g.Sum(l => l.Credit) })
                    .Where(x => Math.Abs(x.dr - x.cr) >= 0.01m)
                    .Select(x => ReportContext.Row(x.f.VoucherNo, x.f.Date, x.f.Type.ToString(), x.f.Description, x.dr, x.cr, x.dr - x.cr));
            }),

        R.Def("acc.manualJournals", G, PermissionModule.Vouchers).F(ReportFilterKind.DateRange)
            .Cols(C.Text("VoucherNo"), C.Date("Date"), C.Code("VoucherType"), C.Text("Description"),
                  C.Text("Account"), C.Money("Debit"), C.Money("Credit"))
            .Rows(async ctx =>
            {
                // The date limit comes from these lines. The id set below covers all manual
                // entries regardless of date.
                var lines = await ctx.JournalLinesAsync(ctx.From, ctx.To);
                // Only entries keyed in by hand are listed: those the manual journal screen posts
                // with IsManual, whatever their voucher type.
                var manual = (await ctx.Db.JournalEntries.AsNoTracking().Where(j => j.IsManual).Select(j => j.Id).ToListAsync(ctx.Ct)).ToHashSet();
                // One row is produced per journal line, not per entry, and lines keep the order
                // they were fetched in.
                return lines.Where(l => manual.Contains(l.EntryId))
                    .Select(l => ReportContext.Row(l.VoucherNo, l.Date, l.Type.ToString(), l.Description,
                        $"{l.AccountCode} {l.AccountName}", l.Debit, l.Credit));
            }),

        R.Def("acc.periods", G, PermissionModule.PeriodClosing)
            .Cols(C.Text("Month"), C.Code("Status"), C.Time("ClosedAt"), C.Text("Notes"))
            .Rows(async ctx => (await ctx.Db.AccountingPeriods.AsNoTracking()
                    .Select(p => new { p.Year, p.Month, p.IsClosed, p.ClosedAt, p.Notes }).ToListAsync(ctx.Ct))
                .OrderByDescending(p => p.Year).ThenByDescending(p => p.Month)
                .Select(p => ReportContext.Row($"{p.Year}-{p.Month:00}", p.IsClosed ? "Closed" : "Open",
                    p.ClosedAt?.ToLocalTime(), p.Notes)))
    };

    /// <summary>Posted amount per account for one nature, largest first.</summary>
    private static IEnumerable<object[]> ByAccount(List<ReportContext.JournalLineFact> lines, AccountType type)
    {
        // Amounts use NaturalBalance for the requested type, and accounts that net to zero are
        // dropped before the total is taken.
        var rows = lines.Where(l => l.AccountType == type).GroupBy(l => l.AccountId).Select(g =>
        {
            var a = g.First();
            return new { a.AccountCode, a.AccountName, Amount = AccountReports.NaturalBalance(type, g.Sum(l => l.Debit), g.Sum(l => l.Credit)) };
        }).Where(x => x.Amount != 0).ToList();
        // The total is taken over the kept accounts only. For example, amounts 300 and 100 give a
        // total of 400 and shares Pct(300, 400) and Pct(100, 400).
        var total = rows.Sum(r => r.Amount);
        return rows.OrderByDescending(r => r.Amount)
            .Select(r => ReportContext.Row(r.AccountCode, r.AccountName, r.Amount, ReportContext.Pct(r.Amount, total)));
    }
}
