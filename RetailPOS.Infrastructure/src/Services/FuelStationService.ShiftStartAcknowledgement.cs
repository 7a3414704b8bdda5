/*
 * Opens a shift by giving each active nozzle at the shift's station an opening reading, taken from
 * the nozzle's last meter reading and the current fuel price, and returns warnings for the
 * operator. Nozzles still claimed by another shift get no reading and a warning. After the
 * readings are saved, every loaded nozzle is checked for a due meter test and an expired stamping
 * certificate.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task<IReadOnlyList<string>> AcknowledgeShiftStartAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var warnings = new List<string>();
        var station = await StationOfShiftAsync(shiftSessionId, ct);

        // A null station matches no filter, so active nozzles from every pump are loaded.
        var pumps = await _db.Nozzles.AsNoTracking().Include(n => n.Pump)
            .Where(n => n.Status == NozzleStatus.Active && (station == null || n.Pump!.WarehouseId == station))
            .ToListAsync(ct);

        var onShift = await _db.NozzleShiftReadings.Where(StillClaimsItsNozzle)
            .Select(r => new { r.NozzleId, r.ShiftSessionId }).ToListAsync(ct);
        var claimed       = onShift.Select(r => r.NozzleId).ToList();
        var otherNozzles  = onShift.Where(r => r.ShiftSessionId != shiftSessionId).Select(r => r.NozzleId).ToHashSet();

        foreach (var nozzle in pumps)
        {
            // A nozzle already claimed by this same shift is skipped without a warning, so a
            // repeated call adds no second opening reading.
            if (claimed.Contains(nozzle.Id))
            {
                if (otherNozzles.Contains(nozzle.Id))
                    warnings.Add(
                        $"{nozzle.Pump?.Name ?? "?"} / Nozzle {nozzle.NozzleNumber} is unavailable - it still has an unsettled reading from an earlier shift. Ask a manager to settle or close that shift first.");
                continue;
            }

            // FirstAsync throws if no tank row matches the nozzle's TankId.
            var productId = await _db.Tanks.AsNoTracking().Where(t => t.Id == nozzle.TankId).Select(t => t.ProductId).FirstAsync(ct);
            var price = await GetCurrentFuelPriceAsync(productId, ct);
            _db.NozzleShiftReadings.Add(new NozzleShiftReading
            {
                ShiftSessionId = shiftSessionId,
                NozzleId = nozzle.Id,
                OpeningReading = nozzle.LastMeterReading,
                UnitPriceAtReading = price
            });
        }
        // All new readings are saved in one call after the loop.
        await _db.SaveChangesAsync(ct);

        foreach (var n in pumps)
        {
            // A test due today already warns (<=), while a certificate valid until today does not
            // (<).
            if (CalibrationDue(n) is { } due && due.Date <= DateTime.Today)
                warnings.Add($"{n.Pump?.Name ?? "?"} / Nozzle {n.NozzleNumber}: meter test was due on {due:d}.");
            if (n.StampingValidUntil is { } valid && valid.Date < DateTime.Today)
                warnings.Add($"{n.Pump?.Name ?? "?"} / Nozzle {n.NozzleNumber}: stamping certificate expired on {valid:d}.");
        }
        return warnings;
    }
}
