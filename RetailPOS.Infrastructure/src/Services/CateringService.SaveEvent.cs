/*
 * Validates a save request, then refuses it if the day check reports a hall clash, and only then
 * creates a new inquiry or loads the existing event. It copies every field from the request,
 * replaces the dish lines, and commits all of it in one save. OnEventSavedAsync then runs with the
 * saved id, and the returned event is re-read through GetEventAsync. Every refusal is thrown
 * before any change is tracked, so a failed save leaves the database as it was.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>
    /// Creates an inquiry or updates an open event. A clash over an owned hall is refused;
    /// the day's capacity warnings do not stop the save. Money is not stored: the returned
    /// event is priced from what was saved.
    /// </summary>
    public async Task<CateringEventDto> SaveEventAsync(SaveCateringEventDto dto, int userId, CancellationToken ct = default)
    {
        // The checks throw in order and the first failure wins. Nothing is added or changed before
        // the save further down.
        if (string.IsNullOrWhiteSpace(dto.Title)) throw new InvalidOperationException("Enter the event title.");
        if (dto.ExpectedGuests <= 0) throw new InvalidOperationException("Enter the expected guests.");
        if (dto.EndTime <= dto.StartTime) throw new InvalidOperationException("The event must end after it starts.");
        var slot = ParseEnum<CateringSlot>(dto.Slot, "slot");
        var unit = ParseEnum<CateringPricingUnit>(dto.PricingUnit, "pricing unit");
        if (!await _db.Customers.AnyAsync(c => c.Id == dto.CustomerId, ct))
            throw new InvalidOperationException("Client not found.");
        // A null dish list counts as empty, so saving an existing event with no dishes removes all
        // of its dish lines.
        var dishes = dto.Dishes ?? [];
        // Ids are de-duplicated before the count, so [4, 4, 7] needs only dishes 4 and 7 to exist.
        // An empty list gives 0 = 0 and passes.
        var dishIds = dishes.Select(d => d.DishId).Distinct().ToList();
        if (await _db.CateringDishes.CountAsync(d => dishIds.Contains(d.Id), ct) != dishIds.Count)
            throw new InvalidOperationException("One of the dishes is missing.");

        // Id 0 marks a new event. For an update, its own id goes to CheckDayAsync; a new event
        // passes null.
        var isNew = dto.Id == 0;
        var check = await CheckDayAsync(dto.EventDate, dto.StartTime, dto.EndTime, dto.VenueId,
            dto.ExpectedGuests, isNew ? null : dto.Id, ct);
        // Only warnings with the ordinal prefix "Clash:" stop the save, and that warning's text
        // becomes the error message. The day's other warnings are dropped here.
        var clash = check.Warnings.FirstOrDefault(w => w.StartsWith("Clash:", StringComparison.Ordinal));
        if (clash != null) throw new InvalidOperationException(clash);

        CateringEvent e;
        if (isNew)
        {
            // New events get their number from the event date and always start as an Inquiry. An
            // update leaves Status and EventNo untouched.
            e = new CateringEvent
            {
                EventNo = await NextEventNoAsync(dto.EventDate, ct),
                Status = CateringEventStatus.Inquiry,
            };
            _db.CateringEvents.Add(e);
        }
        else
        {
            // Dishes are loaded with the event so that the removal loop below sees the existing
            // lines.
            e = await _db.CateringEvents.Include(x => x.Dishes).FirstOrDefaultAsync(x => x.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Event not found.");
            // Editability is checked after loading and before any field is overwritten.
            EnsureEditable(e);
        }

        e.CustomerId = dto.CustomerId;
        e.Title = dto.Title.Trim();
        e.EventType = dto.EventType?.Trim() ?? string.Empty;
        // Only the date part is kept; the time of day lives in StartTime and EndTime.
        e.EventDate = dto.EventDate.Date;
        e.Slot = slot;
        e.StartTime = dto.StartTime;
        e.EndTime = dto.EndTime;
        e.VenueId = dto.VenueId;
        e.VenueAddress = Opt(dto.VenueAddress);
        e.ContactPerson = Opt(dto.ContactPerson);
        e.ContactPhone = Opt(dto.ContactPhone);
        e.ExpectedGuests = dto.ExpectedGuests;
        e.ConfirmedGuests = dto.ConfirmedGuests;
        e.ActualGuests = dto.ActualGuests;
        e.PackageId = dto.PackageId;
        e.PricingUnit = unit;
        // A value of 0 or below is stored as 1, e.g. -3 → 1.
        e.PersonsPerUnit = Math.Max(1, dto.PersonsPerUnit);
        e.UnitPrice = dto.UnitPrice;
        e.ExtraGuestRate = dto.ExtraGuestRate;
        e.DiscountAmount = dto.DiscountAmount;
        e.Notes = Opt(dto.Notes);
        e.KitchenNotes = Opt(dto.KitchenNotes);

        // The dish list is replaced by the one submitted; its order sets SortOrder.
        foreach (var d in e.Dishes.ToList()) _db.CateringEventDishes.Remove(d);
        // The first submitted dish gets SortOrder 0, the next 1, and so on.
        var order = 0;
        // A price per head is kept only for extra dishes. Included dishes are stored at 0 whatever
        // was sent.
        foreach (var d in dishes)
            e.Dishes.Add(new CateringEventDish
            {
                DishId = d.DishId, IsExtra = d.IsExtra, PricePerHead = d.IsExtra ? d.PricePerHead : 0m,
                SortOrder = order++, Notes = Opt(d.Notes),
            });

        // A single save commits the event, the removed dish lines and the new ones together. For a
        // new event this also gives e.Id its value.
        await _db.SaveChangesAsync(ct);
        await OnEventSavedAsync(e.Id, isNew, ct);
        // The event is re-read so the returned money figures come from the saved rows. The !
        // assumes GetEventAsync finds the event just saved.
        return (await GetEventAsync(e.Id, ct))!;
    }
}
