/*
 * Builds read-only report data: journal line facts filtered by an entry-date window and,
 * optionally, by account, and a map from each product to its latest posted sale date. Both methods
 * filter in the database query, then sort or group the results in memory.
 */
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Shared query / projection helpers for the report subsystem. Every query is read-only (<c>AsNoTracking</c>).
/// </summary>
internal sealed partial class ReportContext
{
    public async Task<List<JournalLineFact>> BuildJournalFacts(DateTime? from, DateTime to, string? accountCode, bool includeSubAccounts)
    {
        // The upper bound is exclusive, so entries dated exactly at `to` are left out, while
        // `from` below is inclusive.
        var query = Db.JournalEntryLines.AsNoTracking().Where(l => l.JournalEntry.EntryDate < to);
        if (from is not null) query = query.Where(l => l.JournalEntry.EntryDate >= from);
        if (accountCode is not null && includeSubAccounts)
        {
            var all = await Db.Accounts.AsNoTracking().Select(a => new { a.Id, a.Code, a.ParentAccountId }).ToListAsync(Ct);
            var ids = all.Where(a => a.Code == accountCode).Select(a => a.Id).ToList();
            // `ids` grows while the loop reads it, so each account's children are queued in turn
            // and every level below the seed accounts is reached. For example, seed 1 adds its
            // children 5 and 6, and then 5 adds its own children.
            for (var i = 0; i < ids.Count; i++)
            {
                ids.AddRange(all.Where(a => a.ParentAccountId == ids[i]).Select(a => a.Id));
            }
            query = query.Where(l => ids.Contains(l.AccountId));
        }
        else if (accountCode is not null)
        {
            // Without sub-accounts, only lines posted directly to the exact code match.
            query = query.Where(l => l.Account.Code == accountCode);
        }

        var facts = await query
            .Select(l => new JournalLineFact(
                l.JournalEntryId,
                l.JournalEntry.VoucherNo,
                l.JournalEntry.VoucherType,
                l.JournalEntry.EntryDate,
                l.JournalEntry.Description,
                l.JournalEntry.ReferenceNo,
                l.AccountId,
                l.Account.Code,
                l.Account.Name,
                l.Account.AccountType,
                l.DebitAmount,
                l.CreditAmount))
            .ToListAsync(Ct);
        // Lines on the same date are ordered by entry id, which keeps each entry's lines together.
        return facts.OrderBy(l => l.Date).ThenBy(l => l.EntryId).ToList();
    }

    /// <summary>
    /// product → most-recent posted sale date.
    /// </summary>
    public async Task<Dictionary<int, DateTime>> BuildLastSaleDateMap()
    {
        // Only posted invoices count toward a product's last-sale date.
        var rows = await Db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoice.Status == SalesInvoiceStatus.Posted)
            .Select(l => new { l.ProductId, l.SalesInvoice.InvoiceDate })
            .ToListAsync(Ct);
        // Products with no posted sale lines get no key in the map.
        return rows.GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.InvoiceDate));
    }
}
