using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The journal helpers the statement pieces call: the cash movements behind the cash flow and the
/// day book, the account and shift nodes of the statement trees, and the aging buckets.
/// </summary>
public partial class FinancialReportService
{
    private sealed record AgingRow(int PartyId, DateTime Date, decimal Remaining);

    /// <summary>Cash flow for the period: the net cash movement of every entry, by what it was for.</summary>
    public async Task<CashFlowStatementDto> GetCashFlowStatementAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var core = await LoadCashFlowCoreAsync(fromDate, toDate, ct);
        decimal Sum(string category) => core.Moves.Where(m => m.Category == category).Sum(m => m.Movement);

        return new CashFlowStatementDto(
            fromDate, toDate, core.Opening,
            Sum("Customers"), Sum("SalesDirect"), -Sum("Suppliers"), -Sum("Salaries"), -Sum("Expenses"), Sum("Other"),
            core.Moves.Sum(m => m.Movement), core.Closing, core.Reconciles);
    }

    /// <summary>Ids of the cash in hand and bank accounts (1000, 1010) and every account beneath them.</summary>
    private async Task<HashSet<int>> CashAccountIdsAsync(CancellationToken ct)
    {
        var all = await _db.Accounts.AsNoTracking().Select(a => new { a.Id, a.Code, a.ParentAccountId }).ToListAsync(ct);
        var ids = all.Where(a => a.Code == DbContextMoneyAccountExtensions.CashCode || a.Code == DbContextMoneyAccountExtensions.BankHeadCode)
            .Select(a => a.Id).ToList();
        for (var i = 0; i < ids.Count; i++)
            ids.AddRange(all.Where(a => a.ParentAccountId == ids[i]).Select(a => a.Id));
        return ids.ToHashSet();
    }

    /// <summary>
    /// Opening and closing cash and bank balance around the period and one move per journal entry
    /// that changed it, classed by the entry's other side (customers, cash sales, suppliers,
    /// salaries, expenses, other).
    /// </summary>
    private async Task<CashFlowCore> LoadCashFlowCoreAsync(DateTime fromDate, DateTime toDate, CancellationToken ct)
    {
        var start = fromDate.Date;
        var end = toDate.Date.AddDays(1);
        var cashIds = await CashAccountIdsAsync(ct);

        var opening = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => cashIds.Contains(l.AccountId) && l.JournalEntry!.EntryDate < start)
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);

        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry!.EntryDate >= start && l.JournalEntry.EntryDate < end)
            .Select(l => new
            {
                l.JournalEntryId, l.AccountId, l.DebitAmount, l.CreditAmount,
                l.JournalEntry!.EntryDate, l.JournalEntry.VoucherType, l.Account!.Code, l.Account.AccountType,
            })
            .ToListAsync(ct);

        var moves = new List<CashMove>();
        foreach (var entry in lines.GroupBy(l => l.JournalEntryId).OrderBy(g => g.First().EntryDate).ThenBy(g => g.Key))
        {
            var movement = entry.Where(l => cashIds.Contains(l.AccountId)).Sum(l => l.DebitAmount - l.CreditAmount);
            if (movement == 0m) continue; // no cash, or a transfer between cash and bank

            var others = entry.Where(l => !cashIds.Contains(l.AccountId)).ToList();
            var category =
                others.Any(l => l.Code == FinancialReportService.ReceivableCode) ? "Customers"
                : others.Any(l => l.AccountType == AccountType.Income) ? "SalesDirect"
                : others.Any(l => l.Code == FinancialReportService.PayableCode) ? "Suppliers"
                : others.Any(l => l.Code == "5200") ? "Salaries"
                : others.Any(l => l.AccountType == AccountType.Expense) ? "Expenses"
                : "Other";
            var first = entry.First();
            moves.Add(new CashMove(entry.Key, category, movement, first.EntryDate,
                IsLine: true, IsInitial: first.VoucherType == VoucherType.OpeningBalance));
        }

        var closing = opening + moves.Sum(m => m.Movement);
        var posted = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => cashIds.Contains(l.AccountId) && l.JournalEntry!.EntryDate < end)
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);
        return new CashFlowCore(opening, moves, closing, Math.Abs(posted - closing) < 0.01m);
    }

    /// <summary>Balance-sheet rows as statement nodes; each drills into its account's entries.</summary>
    private Task<List<StatementNodeDto>> AccountNodesAsync(IEnumerable<BalanceSheetAccountRow> rows)
        => Task.FromResult(rows
            .Select(r => new StatementNodeDto("a:" + r.Account.Id, r.Account.Code, r.Account.Name, r.Balance, null, null, r.EntryCount))
            .ToList());

    /// <summary>One cash section of a shift statement ("k:Sales", ...).</summary>
    private static StatementNodeDto ShiftModeNode(string key, ShiftDocs docs)
    {
        var list = docs.Cash.GetValueOrDefault(key) ?? [];
        return new StatementNodeDto("k:" + key, string.Empty, key, list.Sum(d => d.Amount), null, null, list.Count);
    }

    /// <summary>
    /// Day book: the cash and bank balance at the start of the day, the day's receipts and payments
    /// (each entry under the account on its other side that carries most of it) and the closing balance.
    /// </summary>
    private async Task<StatementTreeDto> DayBookTreeAsync(DateTime day, CancellationToken ct)
    {
        var start = day.Date;
        var end = start.AddDays(1);
        var cashIds = await CashAccountIdsAsync(ct);

        var opening = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => cashIds.Contains(l.AccountId) && l.JournalEntry!.EntryDate < start)
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);
        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.JournalEntry!.EntryDate >= start && l.JournalEntry.EntryDate < end)
            .Select(l => new { l.JournalEntryId, l.AccountId, l.Account!.Code, l.Account.Name, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        var receipts = new List<(int Id, string Code, string Name, decimal Amount)>();
        var payments = new List<(int Id, string Code, string Name, decimal Amount)>();
        foreach (var entry in lines.GroupBy(l => l.JournalEntryId))
        {
            var movement = entry.Where(l => cashIds.Contains(l.AccountId)).Sum(l => l.DebitAmount - l.CreditAmount);
            if (movement == 0m) continue;
            var receipt = movement > 0;
            var other = entry.Where(l => !cashIds.Contains(l.AccountId))
                .OrderByDescending(l => receipt ? l.CreditAmount : l.DebitAmount).FirstOrDefault();
            if (other is null) continue;
            (receipt ? receipts : payments).Add((other.AccountId, other.Code, other.Name, Math.Abs(movement)));
        }

        List<StatementNodeDto> Nodes(List<(int Id, string Code, string Name, decimal Amount)> side, string prefix) => side
            .GroupBy(x => (x.Id, x.Code, x.Name))
            .OrderBy(g => g.Key.Code)
            .Select(g => new StatementNodeDto(prefix + g.Key.Id, g.Key.Code, g.Key.Name, g.Sum(x => x.Amount), null, null, g.Count()))
            .ToList();

        var receiptNodes = Nodes(receipts, "r:");
        var paymentNodes = Nodes(payments, "p:");
        var closing = opening + receipts.Sum(x => x.Amount) - payments.Sum(x => x.Amount);
        var posted = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => cashIds.Contains(l.AccountId) && l.JournalEntry!.EntryDate < end)
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);

        var groups = new List<StatementGroupDto>
        {
            new("DbOpening", opening, null, null, true, []),
            new("DbReceipts", receiptNodes.Sum(n => n.Amount), null, null, false, receiptNodes),
            new("DbPayments", paymentNodes.Sum(n => n.Amount), null, null, false, paymentNodes),
            new("DbClosing", closing, null, null, true, []),
        };
        return new StatementTreeDto(StatementKind.DayBook, start, start, groups, Math.Abs(posted - closing) < 0.01m);
    }

    /// <summary>
    /// Aging of what is still open per party as of the date: the credits (negative rows) settle the
    /// oldest debts first, and what is left is aged by its document in 0–30, 31–60, 61–90 and over
    /// 90 days (an opening balance, dated MinValue, is the oldest).
    /// </summary>
    private async Task<AgingReportDto> LoadAgingAsync(
        bool isReceivable, IQueryable<AgingRow>[] sources, DateTime asOfDate, CancellationToken ct)
    {
        var end = asOfDate.Date.AddDays(1);
        // Decimal comparisons are made here rather than in SQL, which SQLite cannot do with them.
        var all = new List<AgingRow>();
        foreach (var source in sources) all.AddRange((await source.ToListAsync(ct)).Where(r => r.Remaining != 0 && r.Date < end));
        var rows = all.GroupBy(r => r.PartyId).SelectMany(g =>
        {
            var credit = -g.Where(r => r.Remaining < 0).Sum(r => r.Remaining);
            var open = new List<AgingRow>();
            foreach (var debt in g.Where(r => r.Remaining > 0).OrderBy(r => r.Date))
            {
                var applied = Math.Min(credit, debt.Remaining);
                credit -= applied;
                if (debt.Remaining > applied) open.Add(debt with { Remaining = debt.Remaining - applied });
            }
            return open;
        }).ToList();
        var names = isReceivable
            ? await _db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct)
            : await _db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var lines = rows.GroupBy(r => r.PartyId).Select(g =>
        {
            decimal Bucket(int fromDays, int toDays) => g
                .Where(r => (asOfDate.Date - r.Date.Date).Days is var d && d >= fromDays && d <= toDays)
                .Sum(r => r.Remaining);
            return new AgingLineDto(g.Key, names.GetValueOrDefault(g.Key) ?? $"#{g.Key}",
                Bucket(int.MinValue, 30), Bucket(31, 60), Bucket(61, 90), Bucket(91, int.MaxValue), g.Sum(r => r.Remaining));
        }).OrderByDescending(l => l.Total).ToList();

        return new AgingReportDto(asOfDate.Date, lines, lines.Sum(l => l.Total));
    }
}
