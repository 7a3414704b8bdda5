/*
 * Reports unexplained fuel losses between consecutive dip readings for each active tank in a date
 * range. Each pair whose drop exceeds tolerance is checked against stock ledger movements for the
 * tank's product and warehouse, ignoring dip-variance entries, and against nozzle shift activity
 * overlapping the interval. A pair is reported only when neither explains the drop.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    // ── multi-tank leak check ───────────────────────────────────────────

    public async Task<IReadOnlyList<LeakCheckDto>> GetLeakChecksAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Exclusive upper bound at midnight after `to`, so the whole last day is included.
        var end   = to.Date.AddDays(1);
        var tanks = await _db.Tanks.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct);
        var findings = new List<LeakCheckDto>();

        foreach (var t in tanks)
        {
            // Dip readings in the window, consecutive pairs
            var dips = await _db.TankDipReadings.AsNoTracking()
                .Where(d => d.TankId == t.Id && d.DipDate >= from.Date && d.DipDate < end)
                .OrderBy(d => d.DipDate).ThenBy(d => d.Id)
                .Select(d => new { d.DipDate, d.DipValueLiters })
                .ToListAsync(ct);

            // Starting at 1 pairs each reading with the one before; a tank with fewer than two
            // readings yields no pairs.
            for (var i = 1; i < dips.Count; i++)
            {
                var a = dips[i - 1]; var b = dips[i];
                var drop = a.DipValueLiters - b.DipValueLiters;
                // Tolerance is the larger of 5 liters or 0.1% of the earlier reading; for 8000 L
                // that is 8 L, so a 7 L drop is skipped and 9 L is checked. Rises give a negative
                // drop and are skipped too.
                if (drop <= Math.Max(5m, a.DipValueLiters * 0.001m)) continue;   // within tolerance

                // Was the drop explained by movements of this tank's product?
                var movement = await _db.StockLedgerEntries.AsNoTracking()
                    .Where(e => e.ProductId == t.ProductId
                             && e.WarehouseId == t.WarehouseId
                             && e.TransactionDate > a.DipDate
                             && e.TransactionDate <= b.DipDate
                             && e.ReferenceType != StockReferenceType.DipVariance)
                    .AnyAsync(ct);

                // Shift activity on nozzles of this tank in the window
                var shiftActivity = await _db.NozzleShiftReadings.AsNoTracking()
                    .AnyAsync(r => r.Nozzle!.TankId == t.Id
                                && r.ShiftSession!.OpenedAt < b.DipDate
                                && (r.ShiftSession.ClosedAt == null || r.ShiftSession.ClosedAt! > a.DipDate)
                                && (r.ClosingReading == null || r.ClosingReading > r.OpeningReading), ct);

                // Either a ledger movement or shift activity counts as an explanation.
                if (!shiftActivity && !movement)
                    findings.Add(new LeakCheckDto(
                        t.Id, t.Name, a.DipDate, b.DipDate,
                        a.DipValueLiters, b.DipValueLiters, drop));
            }
        }
        // Newest intervals first, ordered by the later dip's date.
        return findings.OrderByDescending(r => r.To).ToList();
    }
}
