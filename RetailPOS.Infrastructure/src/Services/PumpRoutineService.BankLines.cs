/*
 * Reads a bank account's journal lines through _db without change tracking, either as one
 * debit-minus-credit balance up to a day or as a date-ordered list for a period. A line counts as
 * cleared when a BankClearing row references its Id.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>Running balance at <paramref name="asOf"/>.</summary>
    public async Task<decimal> GetBookBalanceAsync(
        int accountId, DateTime asOf, bool clearedOnly = false, CancellationToken ct = default)
    {
        // Midnight after the asOf day, so every entry on that day counts, whatever the time in
        // asOf.
        var end = asOf.Date.AddDays(1);
        var q = _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == accountId && l.JournalEntry.EntryDate < end);
        if (clearedOnly)
            q = q.Where(l => _db.BankClearings.Any(c => c.JournalEntryLineId == l.Id));
        // The nullable cast makes an empty set sum to null, which returns 0.
        return (await q.SumAsync(l => (decimal?)(l.DebitAmount - l.CreditAmount), ct)) ?? 0;
    }

    /// <summary>Bank statement lines for the period, each with its cleared date.</summary>
    public async Task<IReadOnlyList<BankLineDto>> GetBankLinesAsync(
        int accountId, DateTime from, DateTime to, CancellationToken ct = default)
    {
        // The whole of the to day is included, and from is cut to its date.
        var end = to.Date.AddDays(1);
        var candidates = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == accountId && l.JournalEntry.EntryDate >= from.Date && l.JournalEntry.EntryDate < end)
            .OrderBy(l => l.JournalEntry.EntryDate).ThenBy(l => l.Id)
            .Select(l => new
            {
                l.Id,
                l.JournalEntry.EntryDate,
                l.JournalEntry.VoucherNo,
                l.JournalEntry.Description,
                l.DebitAmount,
                l.CreditAmount
            })
            .ToListAsync(ct);

        // A second query fetches clearings only for the loaded line ids; two clearing rows for one
        // line make ToDictionaryAsync throw.
        var ids = candidates.Select(l => l.Id).ToList();
        var cleared = await _db.BankClearings.AsNoTracking()
            .Where(c => ids.Contains(c.JournalEntryLineId))
            .ToDictionaryAsync(c => c.JournalEntryLineId, c => c.ClearedOn, ct);

        // Cleared lines carry their ClearedOn date and others carry null; a null description
        // becomes an empty string.
        return candidates.Select(l => new BankLineDto(
            l.Id, l.EntryDate, l.VoucherNo, l.Description ?? "", l.DebitAmount, l.CreditAmount, cleared.ContainsKey(l.Id),
            cleared.TryGetValue(l.Id, out var on) ? on : null)).ToList();
    }
}
