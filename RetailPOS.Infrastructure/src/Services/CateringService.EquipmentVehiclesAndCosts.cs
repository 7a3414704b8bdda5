/*
 * Keeps the hall's stock of hire equipment, commits it to catering events, and records how it
 * comes back, along with the vehicles and vendor costs tied to each event. Equipment moves through
 * one CateringItemIssue row per event and item: PlanItemAsync sets the planned count,
 * IssueItemAsync records what left after checking it against AvailableForAsync, and
 * ReturnItemAsync records returned, broken and missing pieces. ReturnItemAsync also lowers the
 * item's OwnedQty and creates, updates or removes a breakage charge on the event. All methods
 * share the _db context and throw InvalidOperationException with a user-facing message when input
 * is rejected.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
namespace RetailPOS.Infrastructure.Services;
// the hall's own equipment, and what goes out for each event
public partial class CateringService : ICateringService
{
    /// <summary>
    /// Creates an item when dto.Id is 0 and updates it otherwise, then returns the Id, which the
    /// database fills in on save for a new row.
    /// </summary>
    public async Task<int> SaveHireItemAsync(UpsertCateringHireItemDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the item name.");
        if (dto.OwnedQty < 0) throw new InvalidOperationException("The quantity owned cannot be negative.");
        if (dto.ReplacementCost < 0) throw new InvalidOperationException("A price cannot be negative.");

        CateringHireItem item;
        if (dto.Id == 0)
        {
            // A code is only chosen for new items, so an existing item keeps its code on update;
            // when Opt yields null, NextCodeAsync is given every code, including rows hidden by
            // query filters, with the "ITM-" prefix and 4.
            var code = Opt(dto.Code) ?? await NextCodeAsync(_db.CateringHireItems.IgnoreQueryFilters()
                .Select(x => x.Code), "ITM-", 4, ct);
            // Ignoring query filters makes codes on filtered-out rows count as taken too.
            if (await _db.CateringHireItems.IgnoreQueryFilters().AnyAsync(x => x.Code == code, ct))
                throw new InvalidOperationException($"Item code {code} is already used.");
            item = new CateringHireItem { Code = code };
            _db.CateringHireItems.Add(item);
        }
        else
        {
            // The update lookup keeps the default query filters, so an item hidden by them reports
            // "Item not found."
            item = await _db.CateringHireItems.FirstOrDefaultAsync(x => x.Id == dto.Id, ct)
                   ?? throw new InvalidOperationException("Item not found.");
        }

        item.Name = dto.Name.Trim();
        item.NameLocal = Opt(dto.NameLocal);
        // A blank category is stored as "Other".
        item.Category = string.IsNullOrWhiteSpace(dto.Category) ? "Other" : dto.Category.Trim();
        item.OwnedQty = dto.OwnedQty;
        item.ReplacementCost = dto.ReplacementCost;
        item.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
        return item.Id;
    }

    // how many of one item the hall owns that are not out on a job at that event's dates
    private async Task<Dictionary<int, decimal>> AvailableForAsync(CateringEvent e, CancellationToken ct)
    {
        // Only active items get an entry, so callers must supply their own fallback for an
        // inactive item.
        var items = await _db.CateringHireItems.AsNoTracking().Where(i => i.IsActive)
            .Select(i => new { i.Id, i.OwnedQty }).ToListAsync(ct);

        // every issue of every item on every other booking that still counts and overlaps this one
        var committed = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.Event.Status != CateringEventStatus.Cancelled && i.Event.Id != e.Id
                && i.Event.EventDate <= (e.ToDate ?? e.EventDate) && (i.Event.ToDate ?? i.Event.EventDate) >= e.EventDate)
            .GroupBy(i => i.ItemId)
            .Select(g => new { ItemId = g.Key, Sent = g.Sum(i => i.Issued > 0 ? i.Issued : i.Planned) })
            .ToDictionaryAsync(x => x.ItemId, x => x.Sent, ct);

        // Each other event counts when its date range overlaps this one, with both ends inclusive
        // and a null ToDate meaning a one-day event; a row counts its Issued amount once sent,
        // else its Planned amount. Example: 100 owned, another event issued 60 and a third planned
        // 30 and has not issued yet, so 100 - (60 + 30) = 10. The result can go below zero.
        return items.ToDictionary(i => i.Id, i => i.OwnedQty - (committed.TryGetValue(i.Id, out var c) ? c : 0));
    }

    /// <summary>
    /// Sets the planned count for one item on one event and returns the issue row's Id; it does not
    /// check availability, which only happens when the items are issued.
    /// </summary>
    public async Task<int> PlanItemAsync(PlanCateringItemDto dto, CancellationToken ct = default)
    {
        if (dto.Planned < 0) throw new InvalidOperationException("The quantity cannot be negative.");

        var e = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == dto.EventId, ct)
                ?? throw new InvalidOperationException("Event not found.");
        // Completed and cancelled events accept no further planning.
        if (e.Status is CateringEventStatus.Completed or CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {e.EventNo} is closed.");
        var item = await _db.CateringHireItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == dto.ItemId && i.IsActive, ct)
                   ?? throw new InvalidOperationException("Choose an active item.");

        // Looking up by event and item together means planning the same item again updates its one
        // row instead of adding a second.
        var row = await _db.CateringItemIssues.FirstOrDefaultAsync(i => i.EventId == e.Id && i.ItemId == item.Id, ct);
        if (row == null)
        {
            // The charge per piece is copied from the item's replacement cost only when the row is
            // created; later changes to that cost do not reach this row.
            row = new CateringItemIssue { EventId = e.Id, ItemId = item.Id, ChargePerPiece = item.ReplacementCost };
            _db.CateringItemIssues.Add(row);
        }
        row.Planned = dto.Planned;
        // Blank notes keep the earlier notes instead of clearing them.
        row.Notes = Opt(dto.Notes) ?? row.Notes;

        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    // THE TRUCK LEAVES
    public async Task IssueItemAsync(int issueId, decimal? quantity, CancellationToken ct = default)
    {
        // Event and Item are loaded because both the status check and the availability check need
        // them.
        var row = await _db.CateringItemIssues.Include(i => i.Event).Include(i => i.Item)
                      .FirstOrDefaultAsync(i => i.Id == issueId, ct)
                  ?? throw new InvalidOperationException("Not found.");
        if (row.Event.Status is CateringEventStatus.Completed or CateringEventStatus.Cancelled)
            throw new InvalidOperationException($"Event {row.Event.EventNo} is closed.");

        // A null quantity issues the planned count, so a row planned at 50 sends out 50.
        var qty = quantity ?? row.Planned;
        if (qty <= 0) throw new InvalidOperationException("Enter how many pieces went out.");

        // AvailableForAsync leaves this row's own event out, so a row issued earlier is not
        // counted against itself; an inactive item has no entry and falls back to its full
        // OwnedQty.
        var available = (await AvailableForAsync(row.Event, ct)).GetValueOrDefault(row.ItemId, row.Item.OwnedQty);
        if (qty > available)
            throw new InvalidOperationException(
                $"Only {available:0.##} {row.Item.Name} are free that day - the rest are already out at another event.");

        // Issued is replaced, not added to, so issuing the same row twice keeps only the second
        // quantity.
        row.Issued = qty;
        row.IssuedAt = DateTime.Now;

        await _db.SaveChangesAsync(ct);
    }

    // the whole list at once - what the store does when the truck leaves. Only rows not yet sent.
    public async Task IssueAllPlannedAsync(int eventId, CancellationToken ct = default)
    {
        // The event is only checked for existence here; IssueItemAsync checks its status again for
        // each row.
        var e = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == eventId, ct)
                ?? throw new InvalidOperationException("Event not found.");
        // Each row is saved by its own IssueItemAsync call, so a throw part way through, for
        // example from a row planned at zero or one short of stock, stops the loop with the
        // earlier rows already issued.
        foreach (var row in await _db.CateringItemIssues.Where(i => i.EventId == eventId && i.Issued == 0).ToListAsync(ct))
            await IssueItemAsync(row.Id, null, ct);
    }

    public async Task ReturnItemAsync(ReturnCateringItemDto dto, CancellationToken ct = default)
    {
        if (dto.Returned < 0 || dto.Broken < 0 || dto.Missing < 0)
            throw new InvalidOperationException("A quantity cannot be negative.");
        // The "is < 0" pattern lets a null price through; null means the stored rate is used.
        if (dto.ChargePerPiece is < 0) throw new InvalidOperationException("A price cannot be negative.");

        var row = await _db.CateringItemIssues.Include(i => i.Event).Include(i => i.Item)
                      .FirstOrDefaultAsync(i => i.Id == dto.IssueId, ct)
                  ?? throw new InvalidOperationException("Not found.");
        // A row that was never issued has Issued of zero, so any returned, broken or missing count
        // above zero is rejected.
        if (dto.Returned + dto.Broken + dto.Missing > row.Issued)
            throw new InvalidOperationException(
                $"Only {row.Issued:0.##} {row.Item.Name} were sent - returned, broken and missing cannot add up to more.");

        // Keeping the previous loss lets the call be repeated and adjust stock only by the
        // difference. Example: a first call with 2 broken and 1 missing takes 3 off OwnedQty; a
        // later call with 4 broken and 1 missing gives 5 - 3, so 2 more come off.
        var lostBefore = row.Broken + row.Missing;
        var lostNow = dto.Broken + dto.Missing;

        // what was billed for them before, if anything - so the bill can be corrected instead of a second charge
        var chargeKey = "item:" + row.Id;
        var existing = await _db.CateringEventCharges.FirstOrDefaultAsync(c => c.EventId == row.EventId && c.Source == chargeKey, ct);
        var charge = dto.ChargeToClient && lostNow > 0;
        // The rate comes first from the request, then from the row's stored rate when it is above
        // zero, and last from the item's current replacement cost.
        var rate = dto.ChargePerPiece ?? (row.ChargePerPiece > 0 ? row.ChargePerPiece : row.Item.ReplacementCost);

        // once the bill is written, the hall cannot quietly tear that charge up
        if ((charge || existing != null) && (row.Event.SalesInvoiceId.HasValue || row.Event.Status == CateringEventStatus.Cancelled))
        {
            // On a billed or cancelled event the only change allowed is one that leaves the same
            // quantity at the same rate; adding a new charge or dropping an existing one is
            // refused.
            if (charge && existing != null && existing.Quantity == lostNow && existing.Rate == rate)
                { /* nothing has actually changed on the bill */ }
            else
                throw new InvalidOperationException(
                    $"Event {row.Event.EventNo} is already billed - void its bill first to change the breakage charge.");
        }

        row.Returned = dto.Returned;
        row.Broken = dto.Broken;
        row.Missing = dto.Missing;
        row.ChargeToClient = dto.ChargeToClient;
        // The rate chosen is stored back on the row, so later returns reuse it unless a new price
        // is given.
        row.ChargePerPiece = rate;
        row.ReturnedAt = DateTime.Now;

        // broken and missing pieces come off what the hall owns
        row.Item.OwnedQty = Math.Max(0, row.Item.OwnedQty - (lostNow - lostBefore));

        if (charge)
        {
            if (existing == null)
            {
                existing = new CateringEventCharge { EventId = row.EventId, Source = chargeKey };
                _db.CateringEventCharges.Add(existing);
            }
            existing.Kind = "Breakage";
            // The description reflects this call's counts and replaces any earlier text.
            existing.Description = row.Item.Name
                                   + (dto.Broken > 0 ? $" - broken {dto.Broken:0.##}" : "")
                                   + (dto.Missing > 0 ? $" - missing {dto.Missing:0.##}" : "");
            existing.Quantity = lostNow;
            existing.Rate = rate;
            // Example: 3 pieces at 12.345 give 37.035, rounded away from zero to 37.04.
            existing.Amount = Math.Round(lostNow * rate, 2, MidpointRounding.AwayFromZero);
        }
        else if (existing != null)
        {
            // When nothing is charged now, or nothing was lost, a charge written earlier is
            // deleted.
            _db.CateringEventCharges.Remove(existing);
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only rows that have not been sent can be deleted; after that the return has to be recorded
    /// instead.
    /// </summary>
    public async Task RemoveItemAsync(int issueId, CancellationToken ct = default)
    {
        var row = await _db.CateringItemIssues.FirstOrDefaultAsync(i => i.Id == issueId, ct)
                  ?? throw new InvalidOperationException("Not found.");
        if (row.Issued > 0)
            throw new InvalidOperationException("These items were already sent - record their return instead.");

        _db.CateringItemIssues.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Creates a vehicle when dto.Id is 0 and updates it otherwise, then returns its Id; names and
    /// registration numbers are not checked for duplicates.
    /// </summary>
    public async Task<int> SaveVehicleAsync(UpsertCateringVehicleDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the vehicle name.");

        CateringVehicle v;
        if (dto.Id == 0) { v = new CateringVehicle(); _db.CateringVehicles.Add(v); }
        else
        {
            v = await _db.CateringVehicles.FirstOrDefaultAsync(x => x.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Vehicle not found.");
        }

        v.Name = dto.Name.Trim();
        v.RegistrationNo = Opt(dto.RegistrationNo);
        v.IsOwn = dto.IsOwn;
        v.DriverName = Opt(dto.DriverName);
        v.DriverPhone = Opt(dto.DriverPhone);
        v.IsActive = dto.IsActive;

        await _db.SaveChangesAsync(ct);
        return v.Id;
    }

    /// <summary>
    /// Adds or updates a vehicle trip for an event; only cancelled events are refused, so trips can
    /// still change on completed events.
    /// </summary>
    public async Task<int> SaveEventVehicleAsync(SaveCateringEventVehicleDto dto, CancellationToken ct = default)
    {
        if (dto.TripCost < 0) throw new InvalidOperationException("The trip cost cannot be negative.");

        var e = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == dto.EventId, ct)
                ?? throw new InvalidOperationException("Event not found.");
        if (e.Status == CateringEventStatus.Cancelled) throw new InvalidOperationException($"Event {e.EventNo} is cancelled.");
        // The vehicle check does not look at IsActive, so an inactive vehicle can still be chosen.
        if (!await _db.CateringVehicles.AnyAsync(v => v.Id == dto.VehicleId, ct)) throw new InvalidOperationException("Choose a vehicle.");

        CateringEventVehicle row;
        if (dto.Id == 0) { row = new CateringEventVehicle { EventId = e.Id }; _db.CateringEventVehicles.Add(row); }
        else
        {
            // Matching on the event as well means an Id from another event reports "Not found."
            // instead of being moved across.
            row = await _db.CateringEventVehicles.FirstOrDefaultAsync(x => x.Id == dto.Id && x.EventId == e.Id, ct)
                  ?? throw new InvalidOperationException("Not found.");
        }

        row.VehicleId = dto.VehicleId;
        // A blank purpose is stored as "Kitchen".
        row.Purpose = string.IsNullOrWhiteSpace(dto.Purpose) ? "Kitchen" : dto.Purpose.Trim();
        row.DepartAt = dto.DepartAt;
        row.TripCost = dto.TripCost;
        row.Notes = Opt(dto.Notes);

        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    /// <summary>
    /// Deletes the trip with no check on the event's status.
    /// </summary>
    public async Task RemoveEventVehicleAsync(int id, CancellationToken ct = default)
    {
        var row = await _db.CateringEventVehicles.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new InvalidOperationException("Not found.");
        _db.CateringEventVehicles.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    // -----------------------------------------------------------------------------------------
    // extra costs from vendors - the cleaning crew, the florist, the stage
    // -----------------------------------------------------------------------------------------
    public async Task<int> SaveEventCostAsync(SaveCateringEventCostDto dto, CancellationToken ct = default)
    {
        // Adds or updates a vendor cost on an event and returns its Id; the amount must be above
        // zero and a description is required.
        if (dto.Amount <= 0) throw new InvalidOperationException("The amount must be greater than zero.");
        if (string.IsNullOrWhiteSpace(dto.Description))
            throw new InvalidOperationException("Describe the work (e.g. \"Stage and flowers\").");

        var e = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == dto.EventId, ct)
                ?? throw new InvalidOperationException("Event not found.");

        // A vendor you already keep beats free typing - the name stays as a historical label either way
        string vendor;
        // When a supplier is given, its current name is copied in and dto.VendorName is ignored;
        // the copied name stays on the row even if the supplier is renamed later.
        if (dto.SupplierId is { } sid)
        {
            vendor = await _db.Suppliers.AsNoTracking().Where(s => s.Id == sid)
                         .Select(s => s.Name).FirstOrDefaultAsync(ct)
                     ?? throw new InvalidOperationException("The supplier is missing.");
        }
        else
        {
            vendor = Opt(dto.VendorName) ?? throw new InvalidOperationException("Enter the vendor's name.");
        }

        CateringEventCost row;
        if (dto.Id == 0) { row = new CateringEventCost { EventId = e.Id }; _db.CateringEventCosts.Add(row); }
        else
        {
            row = await _db.CateringEventCosts.FirstOrDefaultAsync(x => x.Id == dto.Id && x.EventId == e.Id, ct)
                  ?? throw new InvalidOperationException("Not found.");
            // A paid cost is frozen and cannot be edited.
            if (row.PaidAt != null) throw new InvalidOperationException("This cost is already paid - it cannot change.");
        }

        // SupplierId stays null for a vendor typed in by name.
        row.SupplierId = dto.SupplierId;
        row.VendorName = vendor;
        row.Category = string.IsNullOrWhiteSpace(dto.Category) ? "Other" : dto.Category.Trim();
        row.Description = dto.Description.Trim();
        row.Amount = dto.Amount;

        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    public async Task RemoveEventCostAsync(int id, CancellationToken ct = default)
    {
        var row = await _db.CateringEventCosts.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new InvalidOperationException("Not found.");
        // The same rule as editing applies: a paid cost cannot be removed.
        if (row.PaidAt != null)
            throw new InvalidOperationException("This cost is already paid - it cannot be removed.");
        _db.CateringEventCosts.Remove(row);
        await _db.SaveChangesAsync(ct);
    }
}
