/*
 * Builds two read-only pump routine reports: credit fuel usage per vehicle over a date range, and
 * recent water levels per active tank. Both read through the shared _db context, load the rows
 * into memory and aggregate them with LINQ. The water trend runs one extra query per tank.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Read side of the pump routine checks: water trend and vehicle usage.
/// All methods are AsNoTracking and safe against empty data.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<VehicleUsageDto>> GetVehicleUsageAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Exclusive upper bound at midnight after `to`, so the whole last day counts; to = 5 Mar
        // 14:00 gives end 6 Mar 00:00.
        var end = to.Date.AddDays(1);
        var rows = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.SlipDate >= from.Date && s.SlipDate < end)
            .Select(s => new { s.CreditVehicleId, Plate = s.CreditVehicle.PlateNumber, Customer = s.CreditVehicle.Customer.Name,
                               s.SlipDate, s.EntryTime, s.LitersSold, s.Amount, s.OdometerKm })
            .ToListAsync(ct);

        return rows.GroupBy(s => s.CreditVehicleId)
            .Select(g =>
            {
                var odo = g.Where(s => s.OdometerKm.HasValue).OrderBy(s => s.SlipDate).ThenBy(s => s.EntryTime).ToList();
                // Readings of 1000, 1300 and 1500 km with 20, 25 and 30 L give a distance of 500;
                // the first fill is left out of fuel used (25 + 30 = 55), giving 55 / 500 * 100 =
                // 11 L/100 km.
                decimal? distance = odo.Count >= 2 ? odo[^1].OdometerKm!.Value - odo[0].OdometerKm!.Value : null;
                decimal fuelUsed = odo.Count >= 2 ? odo.Skip(1).Sum(s => s.LitersSold) : 0m;   // fuel used within the odometer span
                var first = g.First();
                // Consumption stays null unless the distance is positive, which avoids dividing by
                // zero or a falling odometer.
                return new VehicleUsageDto(g.Key, first.Plate, first.Customer, g.Count(), g.Sum(s => s.LitersSold), g.Sum(s => s.Amount),
                    distance, distance is > 0 ? Math.Round(fuelUsed / distance.Value * 100, 2) : null,
                    Math.Round(g.Average(s => s.LitersSold), 2), g.Max(s => s.LitersSold));
            })
            .OrderByDescending(v => v.Liters).ToList();
    }

    public async Task<IReadOnlyList<WaterTrendDto>> GetWaterTrendAsync(CancellationToken ct)
    {
        var tanks = await _db.Tanks.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Name).ToListAsync(ct);
        var result = new List<WaterTrendDto>();
        foreach (var t in tanks)
        {
            // Takes up to six newest dips that have a water level, with Id breaking ties on the
            // same date.
            var dips = await _db.TankDipReadings.AsNoTracking()
                .Where(d => d.TankId == t.Id && d.WaterLevelMm != null)
                .OrderByDescending(d => d.DipDate).ThenByDescending(d => d.Id)
                .Take(6)
                .Select(d => new { d.DipDate, Water = d.WaterLevelMm!.Value })
                .ToListAsync(ct);

            if (dips.Count == 0) continue;

            // reverse to oldest-first so trend + spark render in date order
            var water = dips.Select(d => d.Water).Reverse().ToList();

            var last3 = water.TakeLast(3).ToList();
            // Needs three strictly increasing readings; fewer dips or a flat step never count as
            // rising.
            var rising = last3.Count == 3 && last3[0] < last3[1] && last3[1] < last3[2];
            // dips is still newest-first, so index 0 is the latest reading.
            var latest = dips[0].Water;
            // The alert fires only when a threshold is set and the latest level is strictly above
            // it.
            result.Add(new WaterTrendDto(t.Id, t.Name, dips[0].DipDate,
                latest, t.WaterAlertMm, water, rising, t.WaterAlertMm is { } a && latest > a));
        }
        return result;
    }
}
