using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    // ── صفحة قيود كشف حساب (Lazy Loading) ───────
    public async Task<StatementEntriesPageDto> GetStatementEntriesPageAsync(
        int accountId, DateTime? fromDate, DateTime toDate,
        int skip, int take, string key, CancellationToken ct = default)
    {
        // Exclusive upper bound at the next midnight, so entries at any time on toDate are
        // included.
        var toInclusive = toDate.Date.AddDays(1);

        // نوع الرصيد لمعرفة الاتجاه (تكلفة ثابتة).
        var accountType = await _db.Accounts.AsNoTracking()
            .Where(a => a.Id == accountId)
            .Select(a => (AccountType?)a.AccountType)
            .FirstOrDefaultAsync(ct);
        // An unknown account yields an empty page with zero total instead of an error.
        if (accountType is null)
            return new StatementEntriesPageDto(key, 0, skip, Array.Empty<StatementEntryDto>());

        // Asset and expense balances grow with debits; every other type grows with credits, which
        // flips the sign of each line.
        var debitNormal = accountType == AccountType.Asset || accountType == AccountType.Expense;

        var linesQ = _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == accountId && l.JournalEntry.EntryDate < toInclusive);
        if (fromDate.HasValue)
            linesQ = linesQ.Where(l => l.JournalEntry.EntryDate >= fromDate.Value);

        // TotalCount من الخادم لكل مفتاح عام — لا من العميل.
        var total = await linesQ.CountAsync(ct);

        var q = linesQ.OrderBy(l => l.JournalEntry.EntryDate).ThenBy(l => l.Id);

        // الرصيد حتى آخر قيد قبل الصفحة (تجزئة من الخادم).
        decimal running = 0m;
        if (skip > 0)
        {
            var before = await q.Take(skip)
                .Select(l => new { l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct);
            // Opening balance for the page is the signed sum of every earlier line in range, e.g.
            // skip=2 with debits 100 and 30 against a credit of 20 on an asset gives 110.
            running = before.Sum(x => debitNormal ? x.DebitAmount - x.CreditAmount
                                                  : x.CreditAmount - x.DebitAmount);
        }

        // Sorting by EntryDate then Id gives a stable total order, so Skip/Take here and the
        // Take(skip) above cover exactly the lines before and on this page; dropping ThenBy could
        // repeat or miss rows and corrupt the carried balance.
        var page = await q.Skip(skip).Take(take)
            .Select(l => new
            {
                l.JournalEntry.EntryDate, l.JournalEntry.VoucherNo, l.JournalEntry.Description,
                l.DebitAmount, l.CreditAmount
            })
            .ToListAsync(ct);

        var entries = new List<StatementEntryDto>(page.Count);
        foreach (var l in page)
        {
            running += debitNormal ? l.DebitAmount - l.CreditAmount
                                   : l.CreditAmount - l.DebitAmount;
            entries.Add(new StatementEntryDto(l.EntryDate, l.VoucherNo, l.Description ?? string.Empty,
                l.DebitAmount, l.CreditAmount, running));
        }

        return new StatementEntriesPageDto(key, total, skip, entries);
    }

#if LEGACY_DUPLICATE // another version of GetCashStatementEntriesAsync (FinancialReportService.CashEntries.cs): pages an Operating/Investing/Financing cash flow that this model's CashFlowCore lacks
    // ── صفحة قيود الليدجر (Lazy Loading) ──────────
    public async Task<StatementEntriesPageDto> GetCashFlowEntriesPageAsync(
        string category, DateTime fromDate, DateTime toDate,
        int skip, int take, string key, CancellationToken ct = default)
    {
        var core = await BuildCashFlowAsync(fromDate, toDate, ct);
        List<CashMove> moves = category switch
        {
            "Operating" => core.Operating,
            "Investing" => core.Investing,
            "Financing" => core.Financing,
            _ => core.Operating.Concat(core.Investing).Concat(core.Financing).ToList(),
        };
        // Cash-flow rows carry no running balance, so zero is passed; an unrecognised category
        // pages over all three lists joined.
        var page = moves.Skip(skip).Take(take)
            .Select(m => new StatementEntryDto(m.Date, m.Reference, m.Description,
                m.CashIn, m.CashOut, 0m))
            .ToList();
        return new StatementEntriesPageDto(key, moves.Count, skip, page);
    }
#endif
}
