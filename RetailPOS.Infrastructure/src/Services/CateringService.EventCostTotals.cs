/*
 * Totals an event's costs in separate read-only queries and returns staff wages, operating costs
 * (expenses plus vehicle trip costs) and the replacement value of uncharged lost items.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    // ── Event cost totals: staff wages, operating costs, uncharged losses ─────

    private async Task<(decimal StaffCost, decimal OperatingCost, decimal LossCost)> GetEventCostTotalsAsync(
        int eventId, CancellationToken ct)
    {
        // Casting to decimal? makes SumAsync yield null when no rows match, so the ?? 0m gives
        // zero for an event with nothing recorded.
        decimal staffCost = await _db.CateringEventStaff.AsNoTracking()
            .Where(s => s.EventId == eventId)
            .SumAsync(s => (decimal?)s.Wage, ct) ?? 0m;

        decimal expenses = await _db.CateringEventCosts.AsNoTracking()
            .Where(c => c.EventId == eventId)
            .SumAsync(c => (decimal?)c.Amount, ct) ?? 0m;

        decimal vehicles = await _db.CateringEventVehicles.AsNoTracking()
            .Where(v => v.EventId == eventId)
            .SumAsync(v => (decimal?)v.TripCost, ct) ?? 0m;

        // Only issues not charged to the client and with a positive broken plus missing quantity
        // count as losses.
        var losses = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.EventId == eventId && !i.ChargeToClient && i.Broken + i.Missing > 0m)
            .Select(i => new { Qty = i.Broken + i.Missing, i.Item.ReplacementCost })
            .ToListAsync(ct);

        // Losses are multiplied and summed in memory, then rounded; for example, 3 items at 4.333
        // give 12.999, returned as 13.00.
        return (staffCost, expenses + vehicles, Math.Round(losses.Sum(l => l.Qty * l.ReplacementCost), 2));
    }
}
