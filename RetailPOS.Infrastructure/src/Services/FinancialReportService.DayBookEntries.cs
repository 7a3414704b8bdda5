/*
 * Builds one page of a day's statement lines for an account, with a running total that carries
 * over across pages. Receipts uses credit amounts; otherwise debit amounts.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    private async Task<StatementEntriesPageDto> LoadStatementEntriesPageCoreAsync(
        int accountId,
        bool receipts,
        DateTime day,
        int skip,
        int take,
        string key,
        CancellationToken ct)
    {
        // The half-open range from midnight to the next midnight covers the whole calendar day,
        // whatever time of day is in the day argument.
        var start = day.Date;
        var end = start.AddDays(1);

        var linesFiltered = _db.JournalEntryLines.AsNoTracking()
            .Where(l =>
                l.AccountId == accountId &&
                l.JournalEntry.EntryDate >= start &&
                l.JournalEntry.EntryDate < end &&
                (receipts ? l.CreditAmount : l.DebitAmount) > 0);

        // Counts every matching line, not only this page.
        var total = await linesFiltered.CountAsync(ct);
        var ordered = linesFiltered
            .OrderBy(l => l.JournalEntry.EntryDate)
            .ThenBy(l => l.Id);

        var openingAtSkip = 0m;
        if (skip > 0)
        {
            // With skip 20, the first 20 amounts are summed here, so the page's first running
            // value continues from the previous page.
            var openingBefore = await ordered.Take(skip)
                .Select(l => new { l.DebitAmount, l.CreditAmount })
                .ToListAsync(ct);
            openingAtSkip = openingBefore.Sum(l => receipts ? l.CreditAmount : l.DebitAmount);
        }

        var items = await ordered.Skip(skip).Take(take)
            .Select(l => new
            {
                l.JournalEntry.EntryDate,
                l.JournalEntry.VoucherNo,
                l.JournalEntry.Description,
                l.DebitAmount,
                l.CreditAmount
            })
            .ToListAsync(ct);

        var running = openingAtSkip;
        var entries = new List<StatementEntryDto>(items.Count);
        foreach (var i in items)
        {
            running += receipts ? i.CreditAmount : i.DebitAmount;
            // A null description becomes an empty string.
            entries.Add(new StatementEntryDto(i.EntryDate, i.VoucherNo, i.Description ?? string.Empty,
                i.DebitAmount, i.CreditAmount, running));
        }

        return new StatementEntriesPageDto(key, total, skip, entries);
    }
}
