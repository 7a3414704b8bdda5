/*
 * Checks journal entries against closed accounting periods before each save. Months gathers the
 * year and month of every added, modified or deleted journal entry, plus the original month of
 * modified and deleted ones. Only when that set is not empty are the closed periods read,
 * untracked, and ThrowIfClosed throws for the earliest closed month in the set, which aborts the
 * save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Interceptors;

/// <summary>
/// Refuses a save that adds, changes or removes a journal entry dated in a closed accounting
/// period (the old date too, when an entry is moved). A month with no period row is open.
/// </summary>
public class PeriodLockInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        var months = Months(eventData.Context);
        // A save that touches no journal entry skips the period query.
        if (months.Count > 0)
            ThrowIfClosed(eventData.Context!.Set<AccountingPeriod>().AsNoTracking()
                .Where(p => p.IsClosed).Select(p => new { p.Year, p.Month }).ToList()
                .Select(p => (p.Year, p.Month)), months);
        return result;
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        var months = Months(eventData.Context);
        if (months.Count > 0)
            ThrowIfClosed((await eventData.Context!.Set<AccountingPeriod>().AsNoTracking()
                .Where(p => p.IsClosed).Select(p => new { p.Year, p.Month }).ToListAsync(cancellationToken))
                .Select(p => (p.Year, p.Month)), months);
        return result;
    }

    private static HashSet<(int Year, int Month)> Months(DbContext? context)
    {
        var months = new HashSet<(int, int)>();
        if (context is null) return months;
        foreach (var entry in context.ChangeTracker.Entries<JournalEntry>())
        {
            // Unchanged and detached entries cannot move a voucher into or out of a period.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
            var date = entry.Entity.EntryDate;
            months.Add((date.Year, date.Month));
            // Added entries have no original date; for a deleted entry the original date is the
            // month it is being removed from. Example: moving an entry from month 3 to month 4 of
            // a year adds both months, so the save is refused if either one is closed.
            if (entry.State != EntityState.Added)
            {
                var old = entry.Property(e => e.EntryDate).OriginalValue;
                months.Add((old.Year, old.Month));
            }
        }
        return months;
    }

    private static void ThrowIfClosed(IEnumerable<(int Year, int Month)> closed, HashSet<(int Year, int Month)> months)
    {
        // Only closed periods that this save touches are considered; the ordering makes the first
        // match, which throws at once, the earliest such month.
        foreach (var (year, month) in closed.Where(months.Contains).OrderBy(m => m))
            throw new InvalidOperationException(
                $"{new DateTime(year, month, 1):MMMM yyyy} is closed for accounting entries. Reopen the period first if this entry is really needed.");
    }
}
