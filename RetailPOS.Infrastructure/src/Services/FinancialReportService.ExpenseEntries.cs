/*
 * Builds one page of a running-balance statement of one category's expenses within a date range.
 * It counts the matching rows, sums the amounts before the page to seed the balance, then adds
 * each page row's amount in date-then-id order.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
    // ── Expense Statement ─────────────────────────────────────────────────────

    public async Task<StatementEntriesPageDto> GetCategoryStatementEntriesPageAsync(
        int categoryId, DateTime fromDate, DateTime toDate, int skip, int take,
        string key, CancellationToken ct = default)
    {
        // Exclusive upper bound that covers all of toDate: a toDate at 14:00 gives midnight of the
        // following day.
        var toInclusive = toDate.Date.AddDays(1);

        var baseFilter = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(_db.Expenses)
            .Where(e => e.CategoryId == categoryId && e.ExpenseDate >= fromDate && e.ExpenseDate < toInclusive);

        var totalCount = await baseFilter.CountAsync(ct);
        // Id breaks ties between equal dates, so the skipped rows and the page rows split
        // consistently.
        var ordered    = baseFilter.OrderBy(e => e.ExpenseDate).ThenBy(e => e.Id);

        decimal openingBalance = 0;
        if (skip > 0)
        {
            // The preceding amounts are summed in memory; with skip 0 the balance starts at zero.
            var openingRows = await ordered.Take(skip).Select(e => e.Amount).ToListAsync(ct);
            openingBalance = openingRows.Sum();
        }

        var pageRows = await ordered.Skip(skip).Take(take).Select(e => new
        {
            e.Id, e.ExpenseDate, e.ExpenseType, e.PaidTo, e.Description, e.Amount,
        }).ToListAsync(ct);

        var pageEntries = new List<StatementEntryDto>(pageRows.Count);
        foreach (var r in pageRows)
        {
            openingBalance += r.Amount;
            var label = string.Join(" - ", new[] { r.ExpenseType, r.PaidTo, r.Description }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // The amount goes in the debit position with zero credit, and the balance runs from
            // the start of the range.
            pageEntries.Add(new StatementEntryDto(r.ExpenseDate, "EXP-" + r.Id, label, r.Amount, 0m, openingBalance));
        }

        return new StatementEntriesPageDto(key, totalCount, skip, pageEntries);
    }
}
