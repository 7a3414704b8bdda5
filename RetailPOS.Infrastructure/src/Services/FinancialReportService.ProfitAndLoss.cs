using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// P&amp;L from journal lines: revenue = sum(credit − debit) on account 4000, COGS = sum(debit − credit) on account 5000.
    /// <c>CategoryBreakdown</c> lists expenses in range grouped by category; their total is subtracted from gross profit to give net profit.
    /// </summary>
    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default)
    {
        // Upper bound is exclusive midnight after toDate, so every time on toDate is included;
        // e.g. toDate 2024-03-31 15:00 becomes 2024-04-01 00:00. fromDate keeps its time of day
        // and is not truncated.
        var toExclusive = toDate.Date.AddDays(1);

        // FirstAsync throws if no account with code 4000 or 5000 exists, so the report fails
        // rather than showing zero revenue or cost.
        var revenueAccount = await _db.Accounts.AsNoTracking()
            .FirstAsync(a => a.Code == "4000", ct);
        var cogsAccount = await _db.Accounts.AsNoTracking()
            .FirstAsync(a => a.Code == "5000", ct);

        // Lines are pulled into memory before summing, so an empty range yields 0 instead of a
        // null aggregate.
        var revenue = (await _db.JournalEntryLines.AsNoTracking()
            .Where(l =>
                l.AccountId == revenueAccount.Id
                && l.JournalEntry.EntryDate >= fromDate
                && l.JournalEntry.EntryDate < toExclusive)
            .Select(l => new { l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct))
            .Sum(l => l.CreditAmount - l.DebitAmount);

        var cogs = (await _db.JournalEntryLines.AsNoTracking()
            .Where(l =>
                l.AccountId == cogsAccount.Id
                && l.JournalEntry.EntryDate >= fromDate
                && l.JournalEntry.EntryDate < toExclusive)
            .Select(l => new { l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct))
            .Sum(l => l.DebitAmount - l.CreditAmount);

        var grossProfit = revenue - cogs;
        // Margins are 0 when revenue is 0, avoiding division by zero; e.g. revenue 200 and gross
        // profit 50 give 25.
        var grossMarginPct = revenue != 0 ? grossProfit / revenue * 100 : 0m;

        // Expenses in range, grouped by category; their total is subtracted from gross profit
        var expenses = await _db.Expenses.AsNoTracking()
            .Include(e => e.Category)
            .Where(e => e.ExpenseDate >= fromDate && e.ExpenseDate < toExclusive)
            .ToListAsync(ct);

        var byCategory = expenses
            .GroupBy(e => e.Category != null ? e.Category.Name : "Uncategorized")
            .Select(g => new ExpenseCategoryLineDto(
                g.Key,
                g.Sum(e => e.Amount)))
            .OrderByDescending(e => e.Amount)
            .ToList();

        // Summed from the raw list, so it equals the total of the category lines.
        var expenseTotal = expenses.Sum(e => e.Amount);
        var netProfit = grossProfit - expenseTotal;
        var netMarginPct = revenue != 0 ? netProfit / revenue * 100 : 0m;

        return new ProfitAndLossDto(
            fromDate,
            toDate,
            revenue,
            cogs,
            grossProfit,
            grossMarginPct,
            byCategory,
            expenseTotal,
            netProfit,
            netMarginPct);
    }

#if LEGACY_DUPLICATE // another data model (Invoices with BalanceDue, credit customer type, a four-field aging line); GetReceivablesAgingAsync gives the aging
    public async Task<AgingReportDto> GetAccountsReceivableAgingAsync(
        DateTime asOfDate,
        CancellationToken ct = default)
    {
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => c.CustomerType == CustomerType.Credit)
            .ToListAsync(ct);
        var lines = new List<AgingLineDto>();
        foreach (var c in customers)
        {
            // One query per credit customer; only finalized invoices with a positive balance
            // count.
            var invs = await _db.Invoices.AsNoTracking()
                .Where(i => i.Status == InvoiceStatus.Finalized
                    && i.CustomerId == c.Id
                    && i.BalanceDue > 0)
                .Select(i => new { i.IssuedAt, i.BalanceDue })
                .ToListAsync(ct);
            var sumB = 0m;
            DateTime? oldest = null;
            foreach (var x in invs)
            {
                sumB += x.BalanceDue;
                if (oldest is null || x.IssuedAt < oldest)
                {
                    oldest = x.IssuedAt;
                }
            }
            // Customers with nothing outstanding are left out of the report.
            if (sumB <= 0)
            {
                continue;
            }
            lines.Add(new AgingLineDto(
                c.Id,
                c.FullName,
                sumB,
                oldest));
        }
        // asOfDate only labels the report; balances are current and not filtered by it. Largest
        // balances come first.
        return new AgingReportDto(
            AgingReportKind.Receivables,
            asOfDate.Date,
            lines.OrderByDescending(l => l.TotalBalance).ToList().AsReadOnly());
    }
#endif
}
