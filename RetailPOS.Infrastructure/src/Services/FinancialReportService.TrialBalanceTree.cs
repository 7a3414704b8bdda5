/*
 * Builds a trial balance as a tree of account groups as of a given date. Active accounts are
 * loaded in code order, journal lines up to the end of that day are summed per account, and each
 * of five account types becomes a group of its non-zero accounts. A flagged total row follows, and
 * the statement counts as balanced when total debits and credits differ by less than 0.01.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Financial statements derived straight from the general-ledger journal.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
    public async Task<StatementTreeDto> GetTrialBalanceTreeAsync(
        DateTime asOfDate, CancellationToken ct = default)
    {
        // Exclusive upper bound: the day after asOfDate.
        var asOfInclusive = asOfDate.Date.AddDays(1);

        var accounts = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .ToListAsync(ct);

        // Only the three needed fields are projected; lines posted to accounts missing from the
        // active list are summed but never shown.
        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDate < asOfInclusive)
            .Select(l => new { l.AccountId, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        // Net is debit minus credit, so debit-side balances come out positive; Count is the number
        // of lines posted to the account.
        var byAccount = lines.GroupBy(l => l.AccountId).ToDictionary(
            g => g.Key,
            g => (Net: g.Sum(l => l.DebitAmount - l.CreditAmount), Count: g.Count()));

        var groups = new List<StatementGroupDto>();
        // Fixes the group order; an account of any other type falls into no group.
        var types = new[]
        {
            AccountType.Asset, AccountType.Liability, AccountType.Equity,
            AccountType.Revenue, AccountType.Expense
        };

        foreach (var type in types)
        {
            var nodes = new List<StatementNodeDto>();
            foreach (var a in accounts.Where(a => a.AccountType == type))
            {
                if (!byAccount.TryGetValue(a.Id, out var agg) || agg.Net == 0m) continue; // hide zero-balance leaves

                // Awaited in turn for each shown account, passing its code and net.
                var children = await PartyChildrenAsync(a.Code, agg.Net, asOfDate, true, ct);
                // A net of -250 gives Debit 0 and Credit 250; a net of 250 gives Debit 250 and
                // Credit 0.
                nodes.Add(new StatementNodeDto(
                    "a:" + a.Id, a.Code, a.Name,
                    agg.Net,
                    agg.Net > 0 ? agg.Net : 0m,
                    agg.Net < 0 ? -agg.Net : 0m,
                    agg.Count,
                    children));
            }

            if (nodes.Count == 0) continue; // whole group is zero-balance → omit entirely

            var gDebit = nodes.Sum(n => n.Debit ?? 0m);
            var gCredit = nodes.Sum(n => n.Credit ?? 0m);
            groups.Add(new StatementGroupDto(
                "tb" + type,
                gDebit - gCredit,
                gDebit, gCredit,
                IsLine: false,
                Nodes: nodes));
        }

        // Grand total as its own explicitly-flagged ("Total") row, appended
        // after the account groups.
        var tDebit = groups.Sum(g => g.Debit ?? 0m);
        var tCredit = groups.Sum(g => g.Credit ?? 0m);
        // The total row is the only group with IsLine set, and it carries no nodes.
        var total = new StatementGroupDto(
            "TrialTotal",
            tDebit - tCredit,
            tDebit, tCredit,
            IsLine: true,
            Nodes: Array.Empty<StatementNodeDto>());
        groups.Add(total);

        return new StatementTreeDto(
            StatementKind.TrialBalance,
            asOfDate, asOfDate,
            groups,
            Math.Abs(tDebit - tCredit) < 0.01m,
            null);
    }
}
