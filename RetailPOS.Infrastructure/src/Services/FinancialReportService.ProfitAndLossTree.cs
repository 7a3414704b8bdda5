/*
 * Builds a profit-and-loss statement for a date range. Revenue and cost-of-goods totals come from
 * journal lines posted to accounts 4000 and 5000 and their direct children. Operating expenses
 * come from expense records grouped by category. Net profit is gross profit minus those expenses.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    private async Task<StatementTreeDto> ProfitAndLossTreeAsync(DateTime fromDate, DateTime toDate, CancellationToken ct)
    {
        // The end date becomes an exclusive midnight bound on the following day, so entries at any
        // time on toDate count; e.g. 31 March 15:00 gives 1 April 00:00. fromDate keeps its time
        // part.
        var toInclusive = toDate.Date.AddDays(1);

        // 4000 (Revenue) / 5000 (Cogs) are the P&L parent accounts.
        var revenue = await _db.Accounts.AsNoTracking().FirstAsync(a => a.Code == "4000", ct);
        // FirstAsync throws if either account code is absent.
        var cogs    = await _db.Accounts.AsNoTracking().FirstAsync(a => a.Code == "5000", ct);

        // The accounts under a parent (itself included) with their debit and credit totals over the period.
        async Task<List<(int AccountId, decimal Debit, decimal Credit)>> SumLeaves(int parentId)
        {
            // Only the parent and its direct children are gathered; deeper descendants are not
            // summed.
            var ids = await _db.Accounts.AsNoTracking()
                .Where(a => a.Id == parentId || a.ParentAccountId == parentId).Select(a => a.Id).ToListAsync(ct);
            var rows = await _db.JournalEntryLines.AsNoTracking()
                .Where(l => ids.Contains(l.AccountId)
                    && l.JournalEntry!.EntryDate >= fromDate && l.JournalEntry.EntryDate < toInclusive)
                .Select(l => new { l.AccountId, l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct);
            // Accounts with no lines in the period drop out, so EntryCount later counts active
            // accounts rather than journal lines.
            return rows.GroupBy(l => l.AccountId)
                .Select(g => (g.Key, g.Sum(l => l.DebitAmount), g.Sum(l => l.CreditAmount))).ToList();
        }

        var revenueLeaves = await SumLeaves(revenue.Id);
        var cogsLeaves    = await SumLeaves(cogs.Id);

        // Revenue is credit minus debit and cost of goods debit minus credit, so both are normally
        // positive; e.g. credits 1000, debits 50 give revenue 950.
        var totalRevenue = revenueLeaves.Sum(l => l.Credit - l.Debit);
        var totalCogs    = cogsLeaves.Sum(l => l.Debit - l.Credit);
        var grossProfit  = totalRevenue - totalCogs;

        var expenses = await _db.Expenses.AsNoTracking().Include(e => e.Category)
            .Where(e => e.ExpenseDate >= fromDate && e.ExpenseDate < toInclusive)
            .ToListAsync(ct);

        // Expenses without a category are labelled "Uncategorized"; nodes sort by amount, largest
        // first.
        var opexGroups = expenses
            .GroupBy(e => (e.CategoryId, Key: e.Category != null ? e.Category.Name : "Uncategorized"))
            .Select(g => new StatementNodeDto($"x:{g.Key.CategoryId}", string.Empty, g.Key.Key, g.Sum(e => e.Amount), null, null, EntryCount: g.Count()))
            .OrderByDescending(n => n.Amount)
            .ToList();

        var totalOpex = expenses.Sum(e => e.Amount);
        var netProfit = grossProfit - totalOpex;

        // GrossProfit and NetProfit are total lines with no child nodes.
        var groups = new List<StatementGroupDto>
        {
            new("Revenue", totalRevenue, null, null, IsLine: false, Nodes: [
                new StatementNodeDto($"a:{revenue.Id}", revenue.Code, revenue.Name, totalRevenue, null, null, EntryCount: revenueLeaves.Count)
            ]),
            new("Cogs", totalCogs, null, null, IsLine: false, Nodes: [
                new StatementNodeDto($"a:{cogs.Id}", cogs.Code, cogs.Name, totalCogs, null, null, EntryCount: cogsLeaves.Count)
            ]),
            new("GrossProfit", grossProfit, null, null, IsLine: true, Nodes: []),
            new("OpEx", totalOpex, null, null, IsLine: false, Nodes: opexGroups),
            new("NetProfit", netProfit, null, null, IsLine: true, Nodes: []),
        };

        return new StatementTreeDto(StatementKind.ProfitAndLoss, fromDate, toDate, groups, true);
    }
}
