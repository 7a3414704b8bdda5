using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Catering events - the per-day banquet booking (guests + dish selection).
///
/// Money is NEVER stored: it's recomputed from the linked entities by the pure
/// <see cref="CateringPricing"/> ladder on every read, so an edit can never drift the
/// price.
/// </summary>
public partial class CateringService : ICateringService
{
    // -------------------------------------------------------------- pricing (pure)

    /// <summary>
    /// Price a set of inputs directly, with no database access. This is what the
    /// editor calls to put the guarantee / extras / billable-guests / total lines on
    /// screen as guests and dishes change.
    /// </summary>
    public CateringPriceDto PriceEvent(SaveCateringEventDto dto)
    {
        var unit = ParseEnum<CateringPricingUnit>(dto.PricingUnit, "pricing unit");

        // Other charges are passed as zero here because the form carries none, so this preview
        // total can sit below the list figure for an event that has them. Only extra dishes add a
        // per-head price, and a null dish list prices as no extras.
        var price = CateringPricing.Price(new CateringPricing.Input(
            dto.ExpectedGuests, dto.ConfirmedGuests, dto.ActualGuests,
            unit, dto.PersonsPerUnit, dto.UnitPrice, dto.ExtraGuestRate,
            dto.Dishes?.Where(d => d.IsExtra).Select(d => d.PricePerHead).ToList() ?? [],
            0m,
            dto.DiscountAmount));

        return ToDto(price);
    }

    private static CateringPriceDto ToDto(CateringPricing.Result r)
        => new(r.Guarantee, r.ExtraGuests, r.BillableGuests, r.MenuUnits, r.MenuAmount,
               r.ExtraGuestsAmount, r.ExtraDishesAmount, r.OtherCharges, r.Discount, r.Total);

    // ----------------------------------------------------------------- lookups

    /// <summary>Cancelled events don't count against an event day's capacity.</summary>
    private static bool IsActive(CateringEventStatus s) => s != CateringEventStatus.Cancelled;

    /// <summary>
    /// Flag double-booked event DAYS and a venue that isn't free, for whatever the
    /// editor has in the form right now.
    ///
    /// Advisory: every result is a warning, none stops the save - the system paints
    /// the schedule red rather than saying no.
    /// </summary>
    public async Task<CateringDayCheckDto> CheckDayAsync(
        DateTime date, DateTime start, DateTime end, int? venueId, int guests,
        int? excludeEventId = null, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // EventDate is matched by equality, so the time part must be stripped first.
        var day = date.Date;

        // Other live events on that day - clashes have to be judged across events.
        var others = await _db.CateringEvents.AsNoTracking()
            .Include(e => e.Venue)
            .Where(e => e.EventDate == day && e.Status != CateringEventStatus.Cancelled
                        && (excludeEventId == null || e.Id != excludeEventId))
            .ToListAsync(ct);

        var warnings = new List<string>();

        // Venue clash - only over a hall we own. Outside hires have no double-booking
        // we can see and no Venue row to compare.
        var venue = venueId is { } vid
            ? await _db.CateringVenues.AsNoTracking().FirstOrDefaultAsync(x => x.Id == vid, ct)
            : null;

        // Venue clashes are only checked for an owned hall. A missing venue or an outside hire
        // gets no clash check.
        if (venue is { IsOwnHall: true })
        {
            foreach (var o in others.Where(o => o.VenueId == venue.Id
                                                && CateringPricing.Overlaps(start, end, o.StartTime, o.EndTime)))
                warnings.Add($"Clash: {venue.Name} is already booked {o.StartTime:HH:mm}-{o.EndTime:HH:mm} for {o.EventNo} {o.Title}.");
        }

        // Applies to any venue row, owned or not. A capacity of zero means none is set.
        if (venue is { Capacity: > 0 } && guests > venue.Capacity)
            warnings.Add($"{venue.Name} seats {venue.Capacity} guests - this booking has {guests}.");

        // Capacity roll-up: how many events and heads this day already carries.
        var existingEvents = others.Count;
        // Heads are counted with the same billable-guest ladder the price uses, so the kitchen
        // limit and the bill agree on who is coming.
        var existingGuests = others.Sum(o => GuestsOf(o));
        // The +1 is the booking being checked. When editing, excludeEventId keeps it out of
        // others, so it is not counted twice.
        var afterEvents = existingEvents + 1;
        // A negative guest count cannot lower the day's total.
        var afterGuests = existingGuests + Math.Max(0, guests);

        // A limit of zero or less means unlimited. For example, with a limit of 3 and 3 other
        // events, afterEvents is 4 and this warns.
        if (settings.MaxEventsPerDay > 0 && afterEvents > settings.MaxEventsPerDay)
            warnings.Add($"Over capacity: {afterEvents} events on {day:dd MMM yyyy} (the limit is {settings.MaxEventsPerDay}).");
        if (settings.MaxGuestsPerDay > 0 && afterGuests > settings.MaxGuestsPerDay)
            warnings.Add($"Over capacity: {afterGuests} guests on {day:dd MMM yyyy} (the kitchen limit is {settings.MaxGuestsPerDay}).");

        return new CateringDayCheckDto(
            existingEvents,
            existingGuests,
            settings.MaxEventsPerDay,
            settings.MaxGuestsPerDay,
            warnings);
    }

    private static int GuestsOf(CateringEvent e)
        => CateringPricing.BillableGuests(e.ExpectedGuests, e.ConfirmedGuests, e.ActualGuests);

    // ------------------------------------------------------------------ numbering

    /// <summary>EVT-YYMM-nnnn - the prefix buckets on the EVENT date.</summary>
    private async Task<string> NextEventNoAsync(DateTime when, CancellationToken ct)
    {
        var prefix = $"EVT-{when:yyMM}-";
        // Query filters are ignored so that rows they hide still hold their numbers and are not
        // handed out again. The sequence restarts each month of the event date, not the booking
        // date, with a four-digit counter after the prefix.
        return await NextCodeAsync(
            _db.CateringEvents.IgnoreQueryFilters().Select(e => e.EventNo), prefix, 4, ct);
    }

    private static void EnsureEditable(CateringEvent e)
    {
        if (e.Status == CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {e.EventNo} is cancelled.");

        // A linked sales invoice alone blocks edits, even when the status has not moved to
        // Invoiced.
        if (e.SalesInvoiceId.HasValue || e.Status == CateringEventStatus.Invoiced)
            throw new InvalidOperationException(
                $"Event {e.EventNo} is already billed - void its bill first to change it.");
    }

    // ------------------------------------------------------------------ reads

    public async Task<CateringEventDto?> GetEventAsync(int id, CancellationToken ct = default)
    {
        var e = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Venue)
            .Include(x => x.Package)
            .Include(x => x.SalesInvoice)
            .Include(x => x.CancellationInvoice)
            .Include(x => x.Dishes).ThenInclude(d => d.Dish)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return null;

        var price = await PriceAsync(e, ct);

        // Money seen on this event: what was paid and what it was billed for. The
        // balance line is what's left to chase.
        var money = await MoneyByEventAsync([e.Id], ct);
        var m = money.GetValueOrDefault(e.Id);
        // A billed or cancellation-invoiced event shows what it was invoiced for; a
        // cancelled one without a bill owes nothing; any other still shows what is due now.
        var total = e.SalesInvoiceId != null || e.CancellationInvoiceId != null
            ? m.Billed
            : e.Status != CateringEventStatus.Cancelled ? price.Total : 0m;
        // The balance below is clamped at zero, so overpayment shows nothing owed rather than a
        // negative.
        var csv = total;

        return new CateringEventDto(
            e.Id,
            e.EventNo,
            e.CustomerId,
            e.Customer?.Name ?? "",
            e.Customer?.Phone,
            e.Title,
            e.EventType,
            e.EventDate,
            e.Slot.ToString(),
            e.StartTime,
            e.EndTime,
            e.VenueId,
            e.Venue?.Name,
            e.VenueAddress,
            e.ContactPerson,
            e.ContactPhone,
            e.ExpectedGuests,
            e.ConfirmedGuests,
            e.ActualGuests,
            e.PackageId,
            e.Package?.Name,
            e.PricingUnit.ToString(),
            e.PersonsPerUnit,
            e.UnitPrice,
            e.ExtraGuestRate,
            e.DiscountAmount,
            e.Status.ToString(),
            e.Notes,
            e.KitchenNotes,
            e.QuotedAt,
            e.ConfirmedAt,
            e.CompletedAt,
            e.SettledAt,
            e.CancelledAt,
            e.CancelReason,
            e.SalesInvoiceId,
            e.SalesInvoice?.InvoiceNo,
            e.CancellationInvoiceId,
            e.CancellationInvoice?.InvoiceNo,
            e.DispatchedAt,
            e.DispatchedBy,
            e.DispatchNotes,
            e.Dishes.Where(d => !d.IsDeleted && d.Dish != null)
                    .OrderBy(d => d.IsExtra).ThenBy(d => d.SortOrder)
                    .Select(d => new CateringEventDishDto(
                        d.Id, d.DishId, d.Dish.Name, d.Dish.NameLocal, d.Dish.Category,
                        d.Dish.IsLiveStation, d.IsExtra, d.PricePerHead, d.Notes))
                    .ToList(),
            ToDto(price),
            m.Paid,
            m.Billed,
            Math.Max(0, csv - m.Paid));
    }

    public async Task<IReadOnlyList<CateringEventListItemDto>> GetEventsAsync(
        DateTime fromDate, DateTime toDate, string? status = null, string? search = null,
        CancellationToken ct = default)
    {
        var from = fromDate.Date;
        var to = toDate.Date;

        IQueryable<CateringEvent> q = _db.CateringEvents.AsNoTracking()
            .Where(e => e.EventDate >= from && e.EventDate <= to);

        if (!string.IsNullOrWhiteSpace(status) && status != "All")
        {
            // "Open" means neither cancelled nor invoiced. A blank value or "All" skips filtering,
            // and any other value is read as a status name.
            if (status == "Open")
                q = q.Where(e => e.Status != CateringEventStatus.Cancelled
                                 && e.Status != CateringEventStatus.Invoiced);
            else
            {
                var st = ParseEnum<CateringEventStatus>(status, "status");
                q = q.Where(e => e.Status == st);
            }
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed so stray spaces from the search box don't stop a match. Phone columns are
            // null-checked because either may be empty.
            var s = search.Trim();
            q = q.Where(e => e.EventNo.Contains(s) || e.Title.Contains(s)
                             || e.Customer.Name.Contains(s)
                             || (e.Customer.Phone != null && e.Customer.Phone.Contains(s))
                             || (e.ContactPhone != null && e.ContactPhone.Contains(s)));
        }

        return await ListAsync(q, ct);
    }

    /// <summary>Run a prepared filter and decorate each row with its live money figure.</summary>
    private async Task<List<CateringEventListItemDto>> ListAsync(IQueryable<CateringEvent> q, CancellationToken ct)
    {
        // Dishes are loaded because the live price needs the extra-dish rates.
        var rows = await q
            .Include(e => e.Customer)
            .Include(e => e.Venue)
            .Include(e => e.Dishes)
            .OrderBy(e => e.EventDate).ThenBy(e => e.StartTime)
            .ToListAsync(ct);

        // Money across the page: one grouped sum per set rather than a query per row.
        var ids = rows.Select(r => r.Id).ToList();
        var money = await MoneyByEventAsync(ids, ct);
        var charges = await OtherChargesAsync(ids, ct);

        return rows.Select(e =>
        {
            // Unlike PriceEvent, this includes the event's other charges. Deleted dish rows come
            // back from the Include and are dropped here.
            var price = CateringPricing.Price(new CateringPricing.Input(
                e.ExpectedGuests, e.ConfirmedGuests, e.ActualGuests,
                e.PricingUnit, e.PersonsPerUnit, e.UnitPrice, e.ExtraGuestRate,
                e.Dishes.Where(d => d.IsExtra && !d.IsDeleted).Select(d => d.PricePerHead).ToList(),
                charges.GetValueOrDefault(e.Id), e.DiscountAmount));

            var m = money.GetValueOrDefault(e.Id);
            // Same rule as GetEventAsync: an invoice fixes the figure, a cancellation without one
            // owes nothing, and anything else is the live price.
            var csv = e.SalesInvoiceId != null || e.CancellationInvoiceId != null
                ? m.Billed
                : e.Status != CateringEventStatus.Cancelled ? price.Total : 0m;

            return new CateringEventListItemDto(
                e.Id, e.EventNo, e.Title, e.EventType, e.EventDate, e.Slot.ToString(),
                e.StartTime, e.EndTime, e.CustomerId, e.Customer?.Name ?? "",
                e.ContactPhone ?? e.Customer?.Phone,
                e.Venue?.Name ?? e.VenueAddress,
                price.BillableGuests,
                e.Status.ToString(),
                csv,
                m.Paid,
                Math.Max(0, csv - m.Paid));
        }).ToList();
    }
}
