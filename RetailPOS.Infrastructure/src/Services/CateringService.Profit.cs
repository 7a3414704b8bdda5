/*
 * Builds a profit summary for one catering event. It loads the event with its invoices, prices it
 * through PriceAsync, and derives revenue from invoice state. Ingredient cost comes from recorded
 * issues, or is projected from NeedsAsync, and is added to the staff, operating and loss totals
 * from GetEventCostTotalsAsync.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    public async Task<CateringProfitDto> GetProfitAsync(int eventId, CancellationToken ct = default)
    {
        // Read-only query; an unknown eventId throws InvalidOperationException.
        var e = await _db.CateringEvents.AsNoTracking()
            .Include(x => x.Dishes)
            .Include(x => x.SalesInvoice)
            .Include(x => x.CancellationInvoice)
            .FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");

        var price = await PriceAsync(e, ct);

        // The priced total counts only when the sales invoice is posted, or when an uncancelled
        // event has no invoice yet; any cancellation billing is added in every case.
        var revenue =
            (e.SalesInvoice is { Status: SalesInvoiceStatus.Posted }
             || (e.Status != CateringEventStatus.Cancelled && e.SalesInvoiceId is null)
                ? price.Total : 0)
            + BilledAmount(e.CancellationInvoice);

        // Ingredients: the event's issues.
        var issues = await _db.CateringIngredientIssues.AsNoTracking()
            .Where(i => i.EventId == eventId)
            .Select(i => new { i.Quantity, i.UnitCost })
            .ToListAsync(ct);

        // Passed on in the result to show whether ingredient cost is actual (true) or projected
        // (false).
        bool hasIssues = issues.Count > 0;
        decimal ingredients;
        if (hasIssues)
            ingredients = Math.Round(issues.Sum(i => i.Quantity * i.UnitCost), 2);
        else if (e.Status == CateringEventStatus.Cancelled)
            ingredients = 0m;                       // nothing issued, nothing was consumed
        else
        {
            // No issues saved yet → project from the plan.
            var (_, _, needs) = await NeedsAsync(eventId, null, ct);
            ingredients = Math.Round(needs.Values.Sum(n => n.Quantity * n.CostPrice), 2);
        }

        var res = await GetEventCostTotalsAsync(eventId, ct);
        var total = ingredients + res.StaffCost + res.OperatingCost + res.LossCost;
        // Example: ingredients 100 + staff 50 + operating 30 + loss 20 = 200; revenue 250 gives
        // net 50, margin 20.0%, and 5.00 per guest for 10 guests.
        var net = revenue - total;
        var guests = price.BillableGuests;

        // Zero revenue or zero guests yields 0 instead of dividing by zero.
        return new CateringProfitDto(
            e.Id, e.EventNo,
            revenue, ingredients, hasIssues,
            res.StaffCost, res.OperatingCost, res.LossCost, total,
            Profit: net,
            MarginPct: revenue == 0 ? 0 : Math.Round(net / revenue * 100m, 1),
            Guests: guests,
            ProfitPerGuest: guests == 0 ? 0 : Math.Round(net / guests, 2));
    }
}
