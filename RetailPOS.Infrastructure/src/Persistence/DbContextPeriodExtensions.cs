using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>Month-lock guard: posts a dated accounting entry only when its accounting period is open.</summary>
public static class DbContextPeriodExtensions
{
    /// <summary>
    /// Throws if the month of <paramref name="entryDate"/> is closed. A month with no period row counts as open
    /// (periods are advisory locks, never required to exist) — only an explicit close blocks posting.
    /// </summary>
    public static async Task EnsurePeriodOpenAsync(this RetailPosDbContext db, DateTime entryDate, CancellationToken ct = default)
    {
        // This matches on the calendar year and month only. The time of day and DateTimeKind of
        // entryDate play no part in choosing the period.
        var period = await db.AccountingPeriods.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Year == entryDate.Year && p.Month == entryDate.Month, ct);

        if (period is not null && period.IsClosed)
            throw new InvalidOperationException($"{entryDate:MMMM yyyy} is closed for accounting entries. Reopen the period first if this entry is really needed.");
    }
}
