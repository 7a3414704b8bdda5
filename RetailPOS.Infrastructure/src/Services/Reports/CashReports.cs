/*
 * Builds the cash and treasury report definitions, each pairing a key, the shared group, a
 * permission module, its filters and columns with an async row producer that reads through the
 * report context. Most producers load a date-filtered, untracked projection with ToListAsync and
 * then order, group and total it in memory. The cash and bank books share DailyBook, which reads
 * journal lines for one account code up to the period end and carries a running balance from day
 * to day. The daily collections report merges sale payment parts from SalesReports with customer
 * receipts by calendar day.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Cash &amp; treasury reports, all re-read against the base entities rather than a snapshot
/// table: shift cash counts, cashier variances, the daily cash and bank books, the daily
/// collection mix by payment method, and the expense views.
/// </summary>
internal static class CashReports
{
    /// <summary>
    /// Group name passed to every definition yielded by All.
    /// </summary>
    private const string G = "Cash";

    /// <summary>
    /// As an iterator, every enumeration calls R.Def again and rebuilds the full set of
    /// definitions.
    /// </summary>
    public static IEnumerable<ReportDefinition> All()
    {
        yield return R.Def("cash.shifts", G, RetailPOS.Domain.Enums.PermissionModule.Reports)
            .F(ReportFilterKind.Date, ReportFilterKind.User)
            .Cols(C.Int("Shift", total: false), C.Text("Terminal"), C.Text("Cashier"),
                  C.Time("OpenedAt"), C.Time("ClosedAt"),
                  C.Money("OpeningCash"), C.Money("ExpectedCash"), C.Money("CountedCash"), C.Money("Variance"),
                  C.Code("Status"))
            .Rows(async ctx =>
            {
                // The period is half-open on OpenedAt, so a shift opened exactly at To belongs to
                // the next range. The user predicate is chosen before translation: an equality
                // test when a user is set, otherwise a pass-through.
                var rows = await ctx.Db.ShiftSessions.AsNoTracking()
                    .Where(s => s.OpenedAt >= ctx.From && s.OpenedAt < ctx.To)
                    .Where(ctx.P.UserId is int u ? s => s.UserId == u : _ => true)
                    .Select(s => new { s.Id, Terminal = s.Terminal.Name, User = s.User.FullName,
                          s.OpenedAt, s.ClosedAt, s.OpeningCash, s.ClosingCashExpected,
                          s.ClosingCashCounted, s.Status })
                    .ToListAsync(ctx.Ct);
                // Variance is counted minus expected and stays null when either figure is missing.
                // For example, expected 500 and counted 480 give -20.
                return rows.OrderBy(s => s.OpenedAt).Select(s => ReportContext.Row(
                    s.Id, s.Terminal, s.User, s.OpenedAt, s.ClosedAt, s.OpeningCash,
                    s.ClosingCashExpected, s.ClosingCashCounted,
                    s.ClosingCashCounted is { } c && s.ClosingCashExpected is { } e ? c - e : (decimal?)null,
                    s.Status.ToString()));
            });

        // Short and over per cashier across the closed shifts of the period.
        yield return R.Def("cash.varianceByCashier", G, RetailPOS.Domain.Enums.PermissionModule.Reports)
            .F(ReportFilterKind.Date)
            .Cols(C.Text("Cashier"), C.Int("Shifts"), C.Int("ShortShifts"),
                  C.Money("Short"), C.Int("OverShifts"), C.Money("Over"), C.Money("NetVariance"))
            .Rows(async ctx =>
            {
                // Only closed shifts are taken, so open shifts never reach the variance figures.
                var shifts = await ctx.Db.ShiftSessions.AsNoTracking()
                    .Where(s => s.OpenedAt >= ctx.From && s.OpenedAt < ctx.To && s.Status == ShiftStatus.Closed)
                    .Select(s => new { User = s.User.FullName, s.ClosingCashExpected, s.ClosingCashCounted })
                    .ToListAsync(ctx.Ct);
                // A shift missing either figure counts as zero variance but still adds to Shifts.
                // Short is shown as a positive amount: variances -20, -5 and +10 give ShortShifts
                // 2, Short 25, OverShifts 1, Over 10 and NetVariance -15.
                return shifts
                    .Select(s => new { s.User, V = s.ClosingCashCounted is { } c && s.ClosingCashExpected is { } e ? c - e : 0m })
                    .GroupBy(s => s.User).OrderBy(g => g.Key)
                    .Select(g => ReportContext.Row(
                        g.Key,
                        g.Count(),
                        g.Count(s => s.V < 0),
                        -g.Where(s => s.V < 0).Sum(s => s.V),
                        g.Count(s => s.V > 0),
                        g.Where(s => s.V > 0).Sum(s => s.V),
                        g.Sum(s => s.V)));
            });

        // Uses account code 1000 alone, without sub-accounts.
        yield return R.Def("cash.cashBookDaily", G, RetailPOS.Domain.Enums.PermissionModule.Accounting)
            .F(ReportFilterKind.Date)
            .Cols(C.Date("Date"), C.Money("Opening", total: false), C.Money("Receipts"),
                  C.Money("Payments"), C.Money("NetMovement"), C.Money("Closing", total: false))
            .Rows(ctx => DailyBook(ctx, "1000"));

        // Unlike the cash book, this passes includeSubAccounts, so postings under 1010's
        // sub-accounts also count, and it is gated by a different permission module.
        yield return R.Def("cash.bankBookDaily", G, RetailPOS.Domain.Enums.PermissionModule.AccountReconciliation)
            .F(ReportFilterKind.Date)
            .Cols(C.Date("Date"), C.Money("Opening", total: false), C.Money("Receipts"),
                  C.Money("Payments"), C.Money("NetMovement"), C.Money("Closing", total: false))
            .Rows(ctx => DailyBook(ctx, "1010", includeSubAccounts: true));

        // What customers paid us that day, across all of the invoice- and on-account receipts.
        yield return R.Def("cash.collectionsDaily", G, RetailPOS.Domain.Enums.PermissionModule.CustomerLedger)
            .F(ReportFilterKind.Date, ReportFilterKind.Branch, ReportFilterKind.User)
            .Cols(C.Date("Date"), C.Money("Cash"), C.Money("Card"), C.Money("Bank"),
                  C.Money("Wallet"), C.Money("Other"), C.Money("CustomerReceipts"), C.Money("TotalCollected"),
                  C.Money("OnAccount"))
            .Rows(async ctx =>
            {
                // Each part is read below only through its Date, Method and Amount.
                var parts = await SalesReports.PaymentPartsAsync(ctx); // sale payment parts
                // Customer receipts, grouped by payment date.
                var receipts = await ctx.Db.CustomerPayments.AsNoTracking()
                    .Where(p => p.PaymentDate >= ctx.From && p.PaymentDate < ctx.To)
                    .Select(p => new { p.PaymentDate, p.Amount }).ToListAsync(ctx.Ct);

                // Receipt totals are keyed by calendar day so they can be looked up for each day
                // row.
                var receiptByDay = receipts.GroupBy(p => p.PaymentDate.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));

                // Taking the union of sale days and receipt days means a day that has only
                // receipts still gets a row. Days are listed in ascending order.
                return parts.Select(p => p.Date.Date)
                    .Union(receiptByDay.Keys).Distinct().OrderBy(d => d)
                    .Select(d =>
                    {
                        // Each day rescans the full list of parts for its matching entries.
                        var day = parts.Where(p => p.Date.Date == d).ToList();
                        // Sums one method by exact string match, so a method spelled any other way
                        // falls into Other.
                        decimal By(string m) => day.Where(p => p.Method == m).Sum(p => p.Amount);
                        var cash = By("Cash"); var card = By("Card");
                        var bank = By("Bank"); var wallet = By("Wallet");
                        // Other takes every method except the four named ones and Credit. Credit
                        // is reported only as OnAccount and is left out of TotalCollected. For
                        // example, Cash 100, Card 50, Voucher 20, Credit 30 and receipts of 40
                        // give Other 20, TotalCollected 210 and OnAccount 30.
                        var other = day.Where(p => p.Method is not ("Cash" or "Card"
                            or "Bank" or "Wallet" or "Credit"))
                            .Sum(p => p.Amount);
                        // A day with sales but no receipts gets 0 here.
                        var receipt = receiptByDay.GetValueOrDefault(d);
                        return ReportContext.Row(d, cash, card, bank, wallet, other, receipt,
                            cash + card + bank + wallet + other + receipt, By("Credit"));
                    });
            });

        yield return R.Def("cash.expenses", G, RetailPOS.Domain.Enums.PermissionModule.Expenses)
            .F(ReportFilterKind.Date, ReportFilterKind.PaymentMode)
            .Cols(C.Date("Date"), C.Text("Category"), C.Text("ExpenseType"), C.Text("PaidTo"),
                  C.Text("Description"), C.Code("PaymentMode"), C.Money("Amount"))
            .Rows(async ctx =>
            {
                // Applies the payment-mode filter only when one is set, using the same predicate
                // switch as the shift report.
                var rows = await ctx.Db.Expenses.AsNoTracking()
                    .Where(e => e.ExpenseDate >= ctx.From && e.ExpenseDate < ctx.To)
                    .Where(ctx.PaymentModeFilter is { } m ? e => e.PaymentMode == m : _ => true)
                    .Select(e => new { e.ExpenseDate, Category = e.Category.Name, e.ExpenseType,
                          e.PaidTo, e.Description, e.PaymentMode, e.Amount })
                    .ToListAsync(ctx.Ct);
                return rows.OrderBy(e => e.ExpenseDate)
                    .Select(e => ReportContext.Row(e.ExpenseDate, e.Category, e.ExpenseType, e.PaidTo,
                        e.Description, e.PaymentMode.ToString(), e.Amount));
            });

        yield return R.Def("cash.expensesByCategory", G, RetailPOS.Domain.Enums.PermissionModule.Expenses)
            .F(ReportFilterKind.Date)
            .Cols(C.Text("Category"), C.Int("Entries"), C.Money("Amount"), C.Pct("Share"))
            .Rows(async ctx =>
            {
                var rows = await ctx.Db.Expenses.AsNoTracking()
                    .Where(e => e.ExpenseDate >= ctx.From && e.ExpenseDate < ctx.To)
                    .Select(e => new { Category = e.Category.Name, e.Amount }).ToListAsync(ctx.Ct);
                // The total across all categories is the denominator for each category's Share.
                // Categories are listed with the largest amount first.
                var total = rows.Sum(r => r.Amount);
                return rows.GroupBy(r => r.Category).OrderByDescending(g => g.Sum(r => r.Amount))
                    .Select(g => ReportContext.Row(g.Key, g.Count(), g.Sum(r => r.Amount), ReportContext.Pct(g.Sum(r => r.Amount), total)));
            });

        // Month-on-month expense trend: cash outflow vs online/non-cash vs total.
        yield return R.Def("cash.expensesMonthly", G, RetailPOS.Domain.Enums.PermissionModule.Expenses)
            .F(ReportFilterKind.Date)
            .Cols(C.Text("Month"), C.Int("Entries"), C.Money("Cash"), C.Money("NonCash"), C.Money("Amount"))
            .Rows(async ctx =>
            {
                var rows = await ctx.Db.Expenses.AsNoTracking()
                    .Where(e => e.ExpenseDate >= ctx.From && e.ExpenseDate < ctx.To)
                    .Select(e => new { e.ExpenseDate, e.PaymentMode, e.Amount }).ToListAsync(ctx.Ct);
                // Rows are grouped by MonthKey and ordered by that key. Cash and NonCash split
                // each month by PaymentMode, so together they always equal Amount.
                return rows.GroupBy(e => ReportContext.MonthKey(e.ExpenseDate)).OrderBy(g => g.Key)
                    .Select(g => ReportContext.Row(g.Key, g.Count(),
                        g.Where(e => e.PaymentMode == PaymentMode.Cash).Sum(e => e.Amount),
                        g.Where(e => e.PaymentMode != PaymentMode.Cash).Sum(e => e.Amount),   // bank / card / online (non-cash)
                        g.Sum(e => e.Amount)));
            });

        // Recurring expenses — the active fixed-cost templates and their status for the current month.
        yield return R.Def("cash.recurringExpenses", G, RetailPOS.Domain.Enums.PermissionModule.RecurringExpenses)
            .Cols(C.Text("ExpenseType"), C.Text("Category"), C.Text("PaidTo"),
                  C.Int("DayOfMonth", total: false), C.Money("Amount"), C.Text("LastGenerated"), C.Code("Status"))
            .Rows(async ctx =>
            {
                // Uses the local date as yyyy-MM so it can be compared directly with
                // LastGeneratedYearMonth. This report has no date filter and always reflects
                // today.
                var thisMonth = DateTime.Today.ToString("yyyy-MM");
                var rows = await ctx.Db.RecurringExpenseTemplates.AsNoTracking().Where(t => t.IsActive)
                    .Select(t => new { t.ExpenseType, Category = t.Category.Name, t.PaidTo, t.DayOfMonth, t.Amount, t.LastGeneratedYearMonth })
                    .ToListAsync(ctx.Ct);
                // Done when the template was already generated this month, otherwise Due once its
                // day has arrived, otherwise Upcoming. For example, on the 12th an ungenerated
                // template for day 10 is Due and one for day 15 is Upcoming.
                return rows.OrderBy(t => t.DayOfMonth).Select(t => ReportContext.Row(
                    t.ExpenseType, t.Category, t.PaidTo, t.DayOfMonth, t.Amount, t.LastGeneratedYearMonth,
                    t.LastGeneratedYearMonth == thisMonth ? "Done" : (t.DayOfMonth <= DateTime.Today.Day ? "Due" : "Upcoming")));
            });
    }

    /// <summary>
    /// A day-by-day book for one account with running balance — opening, movement and closing.
    /// The opening is everything posted before the period, so the book ties back to the ledger.
    /// </summary>
    private static async Task<IEnumerable<object[]>> DailyBook(ReportContext ctx, string accountCode, bool includeSubAccounts = false)
    {
        // A null start loads every line up to To, because the opening balance needs all history
        // before the period.
        var lines = await ctx.JournalLinesAsync(null, ctx.To, accountCode, includeSubAccounts);
        // Opening is debit minus credit over everything before From. For example, debits of 1,000
        // and credits of 300 give an opening of 700.
        decimal opening = lines.Where(l => l.Date < ctx.From).Sum(l => l.Debit - l.Credit);

        var rows = new List<object[]>();
        // Only days with postings get a row, so quiet days are skipped and the balance carries
        // over them unchanged.
        foreach (var day in lines.Where(l => l.Date >= ctx.From).GroupBy(l => l.Date.Date).OrderBy(g => g.Key))
        {
            decimal debit = day.Sum(l => l.Debit), credit = day.Sum(l => l.Credit);
            // Each row's closing is opening plus debit minus credit. With opening 700, debit 200
            // and credit 50, the closing is 850.
            rows.Add(ReportContext.Row(day.Key, opening, debit, credit, debit - credit, opening + debit - credit));
            // That closing becomes the next day's opening, which makes the running balance depend
            // on the ascending day order.
            opening += debit - credit;
        }
        return rows;
    }
}
