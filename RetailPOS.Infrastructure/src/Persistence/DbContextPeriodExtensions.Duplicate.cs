/*
 * Rejects accounting entries dated in a closed month by looking up the period row that matches the
 * entry's calendar year and month.
 */
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Persistence;

public static class DbContextPeriodExtensions
{
    /// <summary>Throws if the month the entry falls in is closed for accounting.</summary>
    public static async Task EnsurePeriodOpenAsync(this RetailPosDbContext db, DateTime entryDate, CancellationToken ct = default)
    {
        var period = await db.AccountingPeriods.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Year == entryDate.Year && p.Month == entryDate.Month, ct);
        // A month with no period row counts as open, so only an existing row marked closed blocks
        // the entry.
        if (period is not null && period.IsClosed)
            throw new InvalidOperationException(
                $"{entryDate:MMMM yyyy} is closed for accounting entries. Reopen the period first if this entry is really needed.");
    }
}
