/*
 * Builds one read-only view of a catering event's resources. It loads the event, then its staff
 * assignments, item issues, vehicle trips, costs and checklist, each as a separate no-tracking
 * query. All of these are combined into a single CateringResourcesDto. Item issues also get
 * outstanding and available quantities, using an availability map taken from AvailableForAsync for
 * this event.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public async Task<CateringResourcesDto> GetResourcesAsync(int eventId, CancellationToken ct = default)
    {
        // A missing event stops the call with InvalidOperationException before any other query
        // runs.
        var ev = await _db.CateringEvents.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");

        // The paid flag comes from whether a wage payment is linked, not from the wage amount.
        var staff = await _db.CateringEventStaff.AsNoTracking()
            .Where(a => a.EventId == eventId)
            .OrderBy(a => a.Role).ThenBy(a => a.Staff.Name)
            .Select(a => new CateringEventStaffDto(
                a.Id, a.StaffId, a.Staff.Name, a.Role,
                a.Staff.Phone, a.Wage, a.WagePaymentId != null,
                a.WagePayment != null ? a.WagePayment.PaymentNo : null,
                a.Notes))
            .ToListAsync(ct);

        // This map is keyed by item id and gives the free quantity for each item.
        var free  = await AvailableForAsync(ev, ct);
        // The rows are loaded into memory before sorting and projecting, because a block-bodied
        // lambda cannot be turned into a SQL expression tree.
        var issues = (await _db.CateringItemIssues.AsNoTracking()
                .Include(i => i.Item)
                .Where(i => i.EventId == eventId)
                .ToListAsync(ct))
            .OrderBy(i => i.Item.Category).ThenBy(i => i.Item.Name)
            .Select(i =>
            {
                // Quantity still out. For example, 20 issued, 5 returned, 1 broken and 2 missing
                // leaves 12 outstanding.
                var outstanding = i.Issued - i.Returned - i.Broken - i.Missing;
                // Items with no entry in the availability map are shown as 0 available.
                var available = free.TryGetValue(i.ItemId, out var f) ? f : 0m;
                return new CateringItemIssueDto(
                    i.Id, i.ItemId, i.Item.Name, i.Item.Category, i.Planned, i.Issued, i.Returned,
                    i.Broken, i.Missing, outstanding, i.ChargeToClient, i.ChargePerPiece,
                    i.Item.ReplacementCost, available, i.IssuedAt, i.ReturnedAt, i.Notes);
            })
            .ToList();

        var vehicles = await _db.CateringEventVehicles.AsNoTracking()
            .Where(v => v.EventId == eventId)
            .OrderBy(v => v.DepartAt)
            .Select(v => new CateringEventVehicleDto(
                v.Id, v.VehicleId, v.Vehicle.Name, v.Vehicle.RegistrationNo,
                v.Vehicle.DriverName, v.Vehicle.DriverPhone, v.Purpose, v.DepartAt,
                v.TripCost, v.Notes))
            .ToListAsync(ct);

        // A cost counts as paid exactly when PaidAt is set.
        var costs = await _db.CateringEventCosts.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .OrderBy(c => c.Id)
            .Select(c => new CateringEventCostDto(
                c.Id, c.SupplierId, c.VendorName, c.Category, c.Description, c.Amount,
                c.PaidAt != null, c.PaidAt, c.PaymentMode, c.PaymentNo))
            .ToListAsync(ct);

        var checklist = await _db.CateringChecklistItems.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .OrderBy(c => c.SortOrder)
            .Select(c => new CateringChecklistItemDto(
                c.Id, c.Stage, c.Task, c.SortOrder, c.IsDone, c.DoneAt, c.DoneBy))
            .ToListAsync(ct);

        // Status is sent as its enum name rather than its number.
        return new CateringResourcesDto(
            ev.Id, ev.EventNo, ev.Title, ev.EventDate, ev.Status.ToString(),
            staff, issues, vehicles, costs, checklist,
            ev.DispatchedAt, ev.DispatchedBy, ev.DispatchNotes);
    }
}
