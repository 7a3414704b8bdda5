using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    /// <summary>
    /// Swaps a nozzle's meter. With an open shift reading, the shift is split into two readings;
    /// without one, the old meter must match the last recorded value so no volume goes unsold.
    /// </summary>
    public async Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default)
    {
        if (dto.OldMeterFinal < 0 || dto.NewMeterStart < 0)
            throw new InvalidOperationException("Meter readings can't be negative.");

        var nozzle = await _db.Nozzles.FirstOrDefaultAsync(n => n.Id == dto.NozzleId, ct)
            ?? throw new KeyNotFoundException($"Nozzle {dto.NozzleId} not found.");

        // If the nozzle has an open reading in an open shift, close it at the
        // old meter's final value and open a new reading in the same shift at
        // the new meter's start.
        var openReading = await _db.NozzleShiftReadings
            .Include(r => r.ShiftSession)
            .Where(r => r.NozzleId == nozzle.Id && r.ClosingReading == null)
            .OrderByDescending(r => r.Id)
            .FirstOrDefaultAsync(ct);

        if (openReading is not null)
        {
            var openShift = openReading.ShiftSession;
            if (openShift is null || openShift.Status != ShiftStatus.Open)
                throw new InvalidOperationException(
                    "This nozzle's open reading belongs to a closed shift - ask a manager " +
                    "to sort that shift out first.");

            // A final below the opening would give a negative sold volume for this reading.
            if (dto.OldMeterFinal < openReading.OpeningReading)
                throw new InvalidOperationException(
                    $"The old meter's last value ({dto.OldMeterFinal:N2}) is below " +
                    $"where this shift started it ({openReading.OpeningReading:N2}).");

            openReading.ClosingReading = dto.OldMeterFinal;
            // The new reading stays in the same shift at the same price, so shift totals add up
            // both meters' volumes.
            _db.NozzleShiftReadings.Add(new NozzleShiftReading
            {
                ShiftSessionId = openReading.ShiftSessionId,
                NozzleId = nozzle.Id,
                OpeningReading = dto.NewMeterStart,
                UnitPriceAtReading = openReading.UnitPriceAtReading
            });
        }
        else
        {
            // No shift open for this nozzle: fall back to the column the pump
            // last wrote - but only when they agree. If they don't, something
            // moved the meter between shifts and that's a discrepancy, not a
            // good reason to carry on.
            var unsettled = await _db.NozzleShiftReadings.AnyAsync(r =>
                r.NozzleId == nozzle.Id &&
                r.SalesInvoiceId == null &&
                r.ClosingReading != null &&
                r.ClosingReading > r.OpeningReading, ct);
            // A closed reading with volume above zero and no sales invoice still holds unsold
            // volume, so the swap is refused until it is settled.
            if (unsettled)
                throw new InvalidOperationException(
                    "This nozzle has a closed reading that is not settled yet - settle that shift first.");

            // The 0.01 tolerance absorbs rounding only; e.g. old final 1000.50 against a last
            // reading of 1000.00 is refused.
            if (Math.Abs(dto.OldMeterFinal - nozzle.LastMeterReading) > 0.01m)
                throw new InvalidOperationException(
                    $"The old meter shows {dto.OldMeterFinal:N2} but the last shift ended it at " +
                    $"{nozzle.LastMeterReading:N2} - the difference was never sold through a shift. " +
                    "Open a shift and record it there first, then replace the meter.");

            nozzle.LastMeterReading = dto.NewMeterStart;
        }

        nozzle.LastMeterReplacedAt = DateTime.Now;
        // A rollover point at or below the new start can't apply to the new meter, so it is
        // cleared.
        if (nozzle.MeterRolloverAt is { } r && r < dto.NewMeterStart)
            nozzle.MeterRolloverAt = null;

        // Closing the old reading, adding the new one and the nozzle changes are saved together.
        await _db.SaveChangesAsync(ct);
    }
}
