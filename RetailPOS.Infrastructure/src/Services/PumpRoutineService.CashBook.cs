/*
 * Builds a daily cash book over the system account "1000": it sums all earlier journal activity
 * into an opening balance, then walks each calendar day in the range and carries each day's
 * closing balance forward as the next day's opening.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<CashBookDayDto>> GetCashBookDaysAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        var cash = await _db.GetSystemAccountAsync("1000", ct);
        var start = from.Date;
        // The end is exclusive and one day past `to`, so the whole of the last day is included.
        var end = to.Date.AddDays(1);

        // Opening: all cash activity strictly before `start`.
        var opening = (await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == cash.Id
                     && l.JournalEntry.EntryDate < start)
            .SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct)).GetValueOrDefault();

        // Loaded once and grouped by day in memory below.
        var lines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == cash.Id
                     && l.JournalEntry.EntryDate >= start
                     && l.JournalEntry.EntryDate < end)
            .Select(l => new { l.JournalEntry.EntryDate, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        var result = new List<CashBookDayDto>();
        // Days with no lines still get a row, with zero movement.
        for (var d = start; d < end; d = d.AddDays(1))
        {
            var day = lines.Where(l => l.EntryDate.Date == d).ToList();
            var paidIn = day.Sum(l => l.DebitAmount);
            var paidOut = day.Sum(l => l.CreditAmount);
            result.Add(new CashBookDayDto(d, opening, paidIn, paidOut, opening + paidIn - paidOut));
            // Carries the balance forward, e.g. opening 100, in 50, out 20 closes at 130, which
            // opens the next day.
            opening += paidIn - paidOut;
        }
        return result;
    }
}
