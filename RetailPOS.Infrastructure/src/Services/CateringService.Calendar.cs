/*
 * Builds a month calendar of catering bookings and lists an event's charge lines. GetCalendarAsync
 * runs two queries over the month's non-cancelled events: one returns the event records, and the
 * other is a venue projection. It then walks every day of the month, grouping that day's events
 * and guest totals. For each day it also flags own-hall bookings and any breach of the stored
 * settings' capacity limits. ListChargesAsync reads charges without change tracking.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Hall bookings and catering sales orders (wedding / banquet catering module).
/// </summary>
public partial class CateringService : ICateringService
{
    // ---- Calendar ------------------------------------------------------------

    public async Task<IReadOnlyList<CateringCalendarDayDto>> GetCalendarAsync(int year, int month, CancellationToken ct = default)
    {
        var first = new DateTime(year, month, 1);
        // One month ahead minus one day gives the month's final day, for example day 30 in a
        // 30-day month.
        var last = first.AddMonths(1).AddDays(-1);

        var settings = await GetSettingsAsync(ct);
        var events = await ListAsync(_db.CateringEvents.AsNoTracking()
            .Where(e => e.EventDate >= first && e.EventDate <= last && e.Status != CateringEventStatus.Cancelled),
            ct);

        // Only events tied to a venue, reduced to date, venue, times and that venue's own-hall
        // flag.
        var venueEvents = await _db.CateringEvents.AsNoTracking()
            .Include(e => e.Venue)
            .Where(e => e.EventDate >= first && e.EventDate <= last
                        && e.Status != CateringEventStatus.Cancelled
                        && e.VenueId != null)
            .Select(e => new { e.EventDate, e.VenueId, e.StartTime, e.EndTime, Own = e.Venue!.IsOwnHall })
            .ToListAsync(ct);

        var days = new List<CateringCalendarDayDto>();
        for (var d = first; d <= last; d = d.AddDays(1))
        {
            // Events join a day only when EventDate equals the midnight value d exactly.
            var dayEvents = events
                .Where(e => e.EventDate == d)
                .ToList();

            var busyOwnHall = venueEvents.Where(x => x.EventDate == d).ToList();
            // Whether the own hall already has a booking on this date.
            var dateHasOwnHall = busyOwnHall.Any(x => x.Own);
            var dayGuests = dayEvents.Sum(e => e.Guests);
            // A limit of zero or less turns that check off; with MaxEventsPerDay 3, four events on
            // one day set the flag.
            var overCapacity = (settings.MaxEventsPerDay > 0 && dayEvents.Count > settings.MaxEventsPerDay)
                               || (settings.MaxGuestsPerDay > 0 && dayGuests > settings.MaxGuestsPerDay);

            days.Add(new CateringCalendarDayDto(d, dayEvents, dayGuests, dateHasOwnHall, overCapacity));
        }
        return days;
    }

    public async Task<IReadOnlyList<CateringChargeDto>> ListChargesAsync(int eventId, CancellationToken ct = default)
    {
        // Yields an empty list for an event with no charges; ordering by Id keeps the listing
        // stable.
        return await _db.CateringEventCharges.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .OrderBy(c => c.Id)
            .Select(c => new CateringChargeDto(c.Id, c.Kind, c.Description, c.Quantity, c.Rate, c.Amount, c.Source))
            .ToListAsync(ct);
    }
}
