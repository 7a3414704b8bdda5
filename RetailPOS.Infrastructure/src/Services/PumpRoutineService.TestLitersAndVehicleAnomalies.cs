/*
 * Runs two checks over Entity Framework no-tracking reads: a nozzle's average net litres over its
 * recent readings, and anomalies on credit slips within a date range. Both give an average of 0
 * when fewer than three earlier values exist. The anomaly check compares each slip in the range
 * with up to ten earlier slips for the same vehicle.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// Pump-station routine extras: average net litres per nozzle reading + credit-slip fill and odometer anomalies.
public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<decimal> GetNozzleAverageTestLitersAsync(int readingId, CancellationToken ct = default)
    {
        // An unknown readingId leaves nozzleId at 0, and the next query then filters on nozzle 0.
        var nozzleId = await _db.NozzleShiftReadings.AsNoTracking().Where(r => r.Id == readingId).Select(r => r.NozzleId).FirstOrDefaultAsync(ct);
        // Takes up to ten of the newest other readings by Id whose closing exceeds opening; net
        // litres is closing minus opening minus test litres, e.g. 1250 - 1000 - 5 = 245.
        var recent = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.NozzleId == nozzleId && r.Id != readingId && r.ClosingReading != null && r.ClosingReading > r.OpeningReading)
            .OrderByDescending(r => r.Id).Take(10)
            .Select(r => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters).ToListAsync(ct);
        return recent.Count < 3 ? 0 : Math.Round(recent.Average(), 2);
    }

    public async Task<IReadOnlyList<VehicleAnomalyDto>> GetVehicleAnomaliesAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // The end bound is exclusive, so the whole of the `to` day is included.
        var end = to.Date.AddDays(1);
        var anomalies = new List<VehicleAnomalyDto>();
        foreach (var vid in await _db.NozzleCreditSales.AsNoTracking()
                     .Where(s => s.SlipDate >= from.Date && s.SlipDate < end).Select(s => s.CreditVehicleId).Distinct().ToListAsync(ct))
        {
            // Slips before `from` are loaded too, so they can serve as the baseline for in-range
            // slips.
            var slips = await _db.NozzleCreditSales.AsNoTracking().Where(s => s.CreditVehicleId == vid && s.SlipDate < end)
                .OrderBy(s => s.SlipDate).ThenBy(s => s.EntryTime)
                .Select(s => new { s.Id, s.SlipDate, Plate = s.CreditVehicle!.PlateNumber, Customer = s.CreditVehicle.Customer!.Name, s.LitersSold, s.OdometerKm })
                .ToListAsync(ct);
            for (var i = 0; i < slips.Count; i++)
            {
                var s = slips[i];
                if (s.SlipDate < from.Date) continue;
                var prior = slips.Take(i).TakeLast(10).ToList();
                var avg = prior.Count >= 3 ? Math.Round(prior.Average(p => p.LitersSold), 2) : 0m;
                // With an average of 40, a fill above 80 is flagged.
                if (avg > 0 && s.LitersSold > avg * 2m)
                    anomalies.Add(new VehicleAnomalyDto(s.Id, s.SlipDate, s.Plate, s.Customer, s.LitersSold, avg, $"More than twice the usual fill ({avg:N1} L)"));
                // Compares with the latest earlier slip that has an odometer reading.
                var lastOdo = prior.LastOrDefault(p => p.OdometerKm.HasValue)?.OdometerKm;
                if (s.OdometerKm.HasValue && lastOdo.HasValue && s.OdometerKm < lastOdo)
                    anomalies.Add(new VehicleAnomalyDto(s.Id, s.SlipDate, s.Plate, s.Customer, s.LitersSold, avg, $"Odometer went back ({lastOdo:N0} -> {s.OdometerKm:N0} km)"));
            }
        }
        // A slip that trips both checks appears twice.
        return anomalies.OrderByDescending(r => r.SlipDate).ToList();
    }
}
