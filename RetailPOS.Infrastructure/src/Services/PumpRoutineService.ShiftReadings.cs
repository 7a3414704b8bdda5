using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>
    /// Returns an empty list when the shift is unknown or has no readings. The label is built after
    /// ToListAsync, so the formatting runs in memory rather than in SQL; for example, pump "P2"
    /// with nozzle 1 gives "P2 / 1".
    /// </summary>
    public async Task<List<ShiftReadingRow>> GetShiftReadingsAsync(int shiftSessionId,
        CancellationToken ct = default)
    {
        // Each nozzle's own pump & number, and the product it sells — a shift normally spans every
        // pump, so the counter needs to see and enter which pump each nozzle is on.
        return (await _db.NozzleShiftReadings.AsNoTracking()
                .Where(r => r.ShiftSessionId == shiftSessionId)
                .Select(r => new { r.Id, r.NozzleId, Pump = r.Nozzle.Pump.Name, r.Nozzle.NozzleNumber,
                    Product = r.Nozzle.Tank.Product.Name, r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading })
                .ToListAsync(ct))
            .Select(r => new ShiftReadingRow(r.Id, r.NozzleId, $"{r.Pump} / {r.NozzleNumber}", r.Product,
                r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading))
            .ToList();
    }
}
