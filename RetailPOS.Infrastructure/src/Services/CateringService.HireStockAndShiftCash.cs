/*
 * Works out hire stock free for a catering event, and net catering cash taken in a shift.
 * Availability is owned stock less what overlapping open events still hold. Shift cash sums
 * payments in a half-open time range, with refunds counted as negative.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService
{
    /// <summary>
    /// Owned quantity per hire item, less what other still-open events whose
    /// date window ([-1,+1] days) overlaps this one still hold.
    /// </summary>
    private async Task<Dictionary<int, decimal>> OwnedLessHeldElsewhereAsync(
        CateringEvent e, CancellationToken ct)
    {
        // The overlap window runs from one day before to one day after this event's date, both
        // ends inclusive.
        var from = e.EventDate.AddDays(-1);
        var to = e.EventDate.AddDays(1);
        // Other still-open events whose date window overlaps.
        var others = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.EventId != e.Id
                        && i.Event!.Status != CateringEventStatus.Completed
                        && i.Event!.Status != CateringEventStatus.Cancelled
                        && i.Event!.EventDate >= from && i.Event!.EventDate <= to)
            .Select(i => new { i.ItemId, i.Planned, i.Issued, i.Returned, i.Broken, i.Missing })
            .ToListAsync(ct);
        var owned = await _db.CateringHireItems.AsNoTracking()
            .ToDictionaryAsync(i => i.Id, i => i.OwnedQty, ct);
        // Held per issue is max(Planned, Issued) minus Returned, Broken and Missing: planned 10,
        // issued 12, returned 8, broken 1 holds 3, so owned 20 leaves 17.
        return owned.ToDictionary(o => o.Key,
            o => o.Value - others.Where(x => x.ItemId == o.Key)
                .Sum(x => Math.Max(x.Planned, x.Issued) - x.Returned - x.Broken - x.Missing));
    }

    public async Task<decimal> CateringCashForShiftAsync(DateTime from, DateTime toExclusive, CancellationToken ct = default)
    {
        var rows = await _db.CateringPayments.AsNoTracking()
            .Where(p => p.PaidAt >= from && p.PaidAt < toExclusive)
            .Select(p => new { Kind = p.Kind, Amount = p.Amount })
            .ToListAsync(ct);
        // A 100 deposit and a 30 refund net to 70.
        return rows.Sum(r => r.Kind == Domain.Entities.CateringPaymentKind.Refund ? -r.Amount : r.Amount);
    }
}
