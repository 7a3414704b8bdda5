using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// دفتر حساب لفئة نقدية واحدة (درج كاشير / خزينة):
    /// الحركة = مدين − دائن على سطور تلك الفئة، مرتبة زمنيًا، في صفحات مع رصيد جارٍ.
    /// </summary>
    public async Task<StatementEntriesPageDto> GetCashStatementEntriesAsync(
        string category, DateTime fromDate, DateTime toDate,
        int skip, int take, string key, CancellationToken ct = default)
    {
        var core = await LoadCashFlowCoreAsync(fromDate, toDate, ct);
        var lineMoves = core.Moves.Where(m => m.IsLine && m.Category == category).ToList();

        var ids = lineMoves.Select(m => m.EntryId).ToList();
        var headers = await _db.JournalEntries.AsNoTracking()
            .Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.EntryDate, e.VoucherNo, e.Description })
            .ToDictionaryAsync(e => e.Id, ct);

        // Opening-balance moves are left out, so the running balance starts at zero on fromDate.
        // Ordering by date, then entry id, keeps the order stable, so pages do not overlap or skip
        // rows.
        var signed = lineMoves.Where(m => !m.IsInitial)
            .OrderBy(m => m.Date).ThenBy(m => m.EntryId).ToList();

        // Seed the balance with every move before this page so it carries across pages. For
        // example, skip 2 with moves 100 and −30 starts the page at 70.
        var running = signed.Take(skip).Sum(m => m.Movement);
        var page = new List<StatementEntryDto>();
        foreach (var m in signed.Skip(skip).Take(take))
        {
            running += m.Movement;
            var h = headers[m.EntryId];
            // A positive movement shows as a debit and a negative one as a credit, so −30 shows as
            // credit 30.
            page.Add(new StatementEntryDto(h.EntryDate, h.VoucherNo, h.Description ?? string.Empty,
                m.Movement > 0 ? m.Movement : 0, m.Movement < 0 ? -m.Movement : 0, running));
        }
        // The count covers all moves, not just this page, so the caller can size the pager.
        return new StatementEntriesPageDto(key, signed.Count, skip, page);
    }

#if LEGACY_DUPLICATE // another data model (journal lines carrying CustomerId/SupplierId); GetCustomerBalancesAsync (FinancialReportService.CustomerBalances.cs) and GetSupplierBalancesAsync (FinancialReportService.SupplierBalances.cs) give the party balances
    private async Task<List<PartyBalance>> GetPartyBalancesAsync(DateTime asOf, CancellationToken ct = default)
    {
        var custRows = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.CustomerId != null && l.JournalEntry.EntryDate <= asOf)
            .GroupBy(l => new { l.CustomerId, l.Customer!.Name, l.Customer.Phone })
            .Select(g => new { g.Key.CustomerId, g.Key.Name, g.Key.Phone, Balance = g.Sum(x => x.Debit - x.Credit) })
            .Where(x => x.Balance != 0m)
            .ToListAsync(ct);

        var suppRows = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.SupplierId != null && l.JournalEntry.EntryDate <= asOf)
            .GroupBy(l => new { l.SupplierId, l.Supplier!.Name, l.Supplier.Phone })
            .Select(g => new { g.Key.SupplierId, g.Key.Name, g.Key.Phone, Balance = g.Sum(x => x.Debit - x.Credit) })
            .Where(x => x.Balance != 0m)
            .ToListAsync(ct);

        // The null-forgiving operator holds because the query kept only lines with that id set.
        // Customers and suppliers are merged into one list sorted by name.
        return custRows.Select(r => new PartyBalance(r.CustomerId!.Value, r.Name, "Customer", r.Phone, r.Balance))
            .Concat(suppRows.Select(r => new PartyBalance(r.SupplierId!.Value, r.Name, "Supplier", r.Phone, r.Balance)))
            .OrderBy(p => p.Name).ToList();
    }
#endif
}
