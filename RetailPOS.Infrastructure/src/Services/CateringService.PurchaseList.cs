using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    // ─── Purchase consolidation ─────────────────────────
    public async Task<IReadOnlyList<CateringPurchaseLineDto>> GetPurchaseListAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Time parts are dropped so the range bounds start at midnight.
        var from = fromDate.Date; var to = toDate.Date;
        var events = await _db.CateringEvents.AsNoTracking()
                .Where(e => e.EventDate >= from && e.EventDate <= to
                         && (e.Status == CateringEventStatus.Confirmed || e.Status == CateringEventStatus.Prep
                          || e.Status == CateringEventStatus.InProgress))
                .OrderBy(e => e.EventDate)
                .Select(e => new { e.Id, e.EventNo }).ToListAsync(ct);

        var agg = new Dictionary<int, (Need Need, List<string> Events)>();
        foreach (var ev in events)
        {
            var (_, _, m) = await NeedsAsync(ev.Id, null, ct);
            foreach (var n in m.Values)
            {
                if (!agg.TryGetValue(n.ProductId, out var slot))
                    agg[n.ProductId] = slot = (n with { Quantity = 0m }, new List<string>());
                agg[n.ProductId] = (slot.Need with { Quantity = slot.Need.Quantity + n.Quantity }, slot.Events);
                // The list was stored by reference, so adding to it after the tuple is replaced
                // still updates the entry in the dictionary.
                slot.Events.Add(ev.EventNo);
            }
        }

        // Issued stock is summed over all events in the range, not per event.
        var issued = await IngredientsOutAsync(events.Select(e => e.Id).ToList(), ct);
        var whIdx  = await MainWarehouseIdAsync(ct);

        var lines = new List<CateringPurchaseLineDto>();
        foreach (var (need, evs) in agg.Values.OrderBy(v => v.Need.Name))
        {
            decimal alreadyIssued = issued.GetValueOrDefault(need.ProductId);
            // On-hand stock is looked up once per product, in name order.
            var onHand = await OnHandAsync(need.ProductId, whIdx, ct);
            // Buy quantity never goes negative: need 10, issued 3, on hand 4 gives 3 to buy, while
            // issued 6 and on hand 5 gives 0 instead of -1.
            var toBuy = Math.Max(0m, need.Quantity - alreadyIssued - onHand);
            lines.Add(new CateringPurchaseLineDto(
                need.ProductId, need.Code, need.Name, need.Unit, need.Quantity,
                alreadyIssued, onHand, toBuy, need.CostPrice,
                Math.Round(toBuy * need.CostPrice, 2, MidpointRounding.AwayFromZero), evs));
        }
        return lines;
    }

#if LEGACY_DUPLICATE // another data model; GetResourcesAsync of CateringService.Resources.cs stands
    public async Task<CateringResourcesDto> GetResourcesAsync(int eventId, CancellationToken ct = default)
    {
        // FirstAsync throws when no event has this id.
        var e = await _db.CateringEvents.AsNoTracking().FirstAsync(x => x.Id == eventId, ct);

        var staff = await _db.CateringEventStaff.AsNoTracking()
            .Where(s => s.CateringEventId == eventId)
            .Select(s => new CateringEventStaffDto(s.Id, s.StaffId, s.CateringStaffRef!.Name,
                s.Role, s.CallTime, s.ActualWork, s.ActualPay, s.AttendanceStatus,
                s.CateringStaffRef!.DefaultDailyWage))
            .ToListAsync(ct);

        var issued = await IngredientsOutAsync(new List<int> { eventId }, ct);
        var issues = await _db.CateringItemIssues.AsNoTracking()
            .Include(i => i.Product)
            .Where(i => i.CateringEventId == eventId)
            .ToListAsync(ct);
        // Net quantity per product over all issue rows, so each issue line shows its product's
        // total rather than its own row.
        var qtyByProduct = issues.GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.IssuedQty - x.ReturnedQty));
        var issueLines = issues.Select(f => new CateringItemIssueDto(f.Id, f.ProductId,
                f.Product != null ? f.Product.NameAr + " / " + f.Product.NameEn : "—",
                qtyByProduct.GetValueOrDefault(f.ProductId), f.IssuedQty, f.ReturnedQty,
                issued.GetValueOrDefault(f.ProductId), f.CostValue))
            .ToList();

        var vehicles = await _db.CateringEventVehicles.AsNoTracking()
            .Where(v => v.CateringEventId == eventId)
            .Select(v => new CateringEventVehicleDto(v.Id, v.VehicleId, v.CateringVehicleRef!.Name,
                v.CateringVehicleRef!.PlateNo, v.RentalCost, v.Note))
            .ToListAsync(ct);

        var costs = await _db.CateringEventCosts.AsNoTracking()
            .Where(c => c.CateringEventId == eventId)
            .Select(c => new CateringEventCostDto(c.Id, c.CostType, c.Description, c.Amount,
                c.VendorName, c.Source, c.StaffId,
                c.StaffId != null ? c.CateringStaffRef!.Name : null,
                c.VehicleId,
                c.VehicleId != null ? c.CateringVehicleRef!.Name : null))
            .ToListAsync(ct);

        var checklist = await GetChecklistAsync(eventId, ct);

        return new CateringResourcesDto(eventId,
            e.StaffCount, e.TransportCount, e.BuffetTables, e.DrinkTables, e.Notes,
            staff, issueLines,
            vehicles, costs, checklist);
    }
#endif
}
