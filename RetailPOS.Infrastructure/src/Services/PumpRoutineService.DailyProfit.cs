/*
 * Computes profit for each calendar day in an inclusive date range from journal lines posted to
 * revenue and expense accounts. The matching lines are loaded in one query, then split by day in
 * memory, so days with no lines still get a row with zeros.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services
{
    public partial class PumpRoutineService : IPumpRoutineService
    {
        public async Task<IReadOnlyList<DailyProfitDto>> GetDailyProfitAsync(DateTime from, DateTime to, CancellationToken ct = default)
        {
            // Exclusive upper bound at midnight after the date of `to`, so the whole last day is
            // included whatever time `to` carries.
            var end = to.Date.AddDays(1);
            var lines = await _db.JournalEntryLines
                .AsNoTracking()
                .Where(l => l.JournalEntry.EntryDate >= from.Date && l.JournalEntry.EntryDate < end
                    && (l.Account.AccountType == AccountType.Revenue
                        || l.Account.AccountType == AccountType.Expense))
                .Select(l => new
                {
                    EntryDate = l.JournalEntry.EntryDate,
                    AccountType = l.Account.AccountType,
                    DebitAmount = l.DebitAmount,
                    CreditAmount = l.CreditAmount
                })
                .ToListAsync(ct);

            var result = new List<DailyProfitDto>();
            // If `from` falls after `to`, the loop never runs and an empty list is returned.
            for (var d = from.Date; d < end; d = d.AddDays(1))
            {
                var dayLines = lines.Where(l => l.EntryDate.Date == d).ToList();
                // Revenue grows by credits and expense by debits, so credits of 100 against a 10
                // debit give revenue 90.
                var rev = dayLines.Where(l => l.AccountType == AccountType.Revenue).Sum(l => l.CreditAmount - l.DebitAmount);
                var exp = dayLines.Where(l => l.AccountType == AccountType.Expense).Sum(l => l.DebitAmount - l.CreditAmount);
                result.Add(new DailyProfitDto(d, rev, exp, rev - exp));
            }
            return result;
        }
    }
}
