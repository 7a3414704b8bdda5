/*
 * Builds the catering dashboard for one day by running several read-only queries over catering
 * events: the seven days starting that day, counts per status from that day on, the month's
 * non-cancelled events, and earlier events neither cancelled nor completed. From the week list and
 * the earlier events it builds attention messages, adds items from ExtraAttentionAsync, and packs
 * everything with the month's advance total into one CateringDashboardDto.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public async Task<CateringDashboardDto> GetDashboardAsync(DateTime today, CancellationToken ct = default)
    {
        var day = today.Date;
        // The week window is the day plus the next six days, seven dates with both ends inclusive.
        var weekEnd = day.AddDays(6);
        var monthStart = new DateTime(day.Year, day.Month, 1);
        // monthEnd is the month's last day; a day in a 30-day month gives the 1st through the
        // 30th.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        var weekEvents = await ListAsync(_db.CateringEvents.AsNoTracking()
            .Where(e => e.EventDate >= day && e.EventDate <= weekEnd
                && (int)e.Status != (int)CateringEventStatus.Cancelled), ct);
        // These counts cover every status, cancelled included, but only Inquiry, Quoted and
        // Confirmed are read below.
        var counts = await _db.CateringEvents.AsNoTracking()
            .Where(e => e.EventDate >= day)
            .GroupBy(e => e.Status).Select(g => new { g.Key, N = g.Count() }).ToListAsync(ct);
        var monthCount = await _db.CateringEvents.AsNoTracking()
            .CountAsync(e => e.EventDate >= monthStart && e.EventDate <= monthEnd
                && (int)e.Status != (int)CateringEventStatus.Cancelled, ct);
        var pastOpen = await ListAsync(_db.CateringEvents.AsNoTracking()
            .Where(e => e.EventDate < day
                && (int)e.Status != (int)CateringEventStatus.Cancelled
                && (int)e.Status != (int)CateringEventStatus.Completed), ct);
        var monthAdvance = await AdvanceReceivedAsync(monthStart, monthEnd.AddDays(1), ct);
        var attention = new List<string>();
        // Oldest events with money still owed come first, capped at ten; one event can also show
        // up in the next list.
        foreach (var e in pastOpen.Where(e => e.Due > 0).OrderBy(e => e.EventDate).Take(10))
            attention.Add($"{e.EventNo} {e.Title} ({e.EventDate:dd MMM}): {e.Due:N2} still due.");
        foreach (var e in pastOpen
            .Where(e => e.Status is "Inquiry" or "Quoted" or "Confirmed" or "InPreparation").Take(10))
            attention.Add($"{e.EventNo} {e.Title} ({e.EventDate:dd MMM}) is over but not marked done.");
        foreach (var e in weekEvents.Where(e => e.Status == "Inquiry"))
            attention.Add($"{e.EventNo} {e.Title} on {e.EventDate:dd MMM} is not confirmed yet.");
        foreach (var e in weekEvents.Where(e => e.Paid <= 0 && e.Status == "Confirmed"))
            attention.Add($"{e.EventNo} {e.Title} on {e.EventDate:dd MMM} has no advance yet.");
        attention.AddRange(await ExtraAttentionAsync(day, ct));

        // A status with no group sums to zero rather than failing.
        int CountOf(CateringEventStatus status) => counts.Where(x => x.Key == status).Sum(x => x.N);

        return new CateringDashboardDto(
            weekEvents.Where(e => e.EventDate.Date == day).ToList(),
            weekEvents,
            CountOf(CateringEventStatus.Inquiry),
            CountOf(CateringEventStatus.Quoted),
            CountOf(CateringEventStatus.Confirmed),
            monthCount,
            weekEvents.Sum(e => e.Guests),
            monthAdvance,
            pastOpen.Sum(e => e.Due),
            attention);
    }
}
