/*
 * Estimates a nozzle's usual litres per shift as the median net litres of its newest closed
 * readings before a cutoff, optionally leaving out one shift session.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task<decimal> GetUsualLitersAsync(int nozzleId, int? exceptShiftSessionId, DateTime before,
        int shifts = 10, CancellationToken ct = default)
    {
        // Litres sold per closed reading (test litres taken out), newest first; the median keeps
        // one odd shift from moving the figure.
        var liters = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.NozzleId == nozzleId && r.ClosingReading != null && r.RecordedAt < before
                && (exceptShiftSessionId == null || r.ShiftSessionId != exceptShiftSessionId))
            .OrderByDescending(r => r.RecordedAt).Take(shifts)
            .Select(r => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters)
            .ToListAsync(ct);
        // Zero or negative results are dropped, so idle shifts don't pull the median down.
        liters = liters.Where(l => l > 0).OrderBy(l => l).ToList();
        // With no positive readings left, 0 is returned.
        if (liters.Count == 0) return 0;
        var mid = liters.Count / 2;
        // Example: sorted 80, 100, 120, 500 gives (100 + 120) / 2 = 110.
        return liters.Count % 2 == 1 ? liters[mid] : (liters[mid - 1] + liters[mid]) / 2;
    }
}
