/*
 * Updates existing nozzles and tanks by checking each edit against the shift readings that refer
 * to them, then copying the DTO values onto the tracked entity and saving once at the end. Nozzle
 * edits refuse a duplicate number on the target pump, and refuse a tank or status change while a
 * reading is unclosed. Once a nozzle has any reading history, its meter may only be lowered, as
 * after a replacement or reset. A tank can be deactivated only with no unclosed readings and stock
 * at or below dead stock.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using ErpCustomer = RetailPOS.Domain.Entities.Customer;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    public async Task UpdateNozzleAsync(int id, CreateNozzleDto dto, CancellationToken ct = default)
    {
        Nozzle nozzle = await _db.Nozzles.FirstOrDefaultAsync(n => n.Id == id, ct)
            ?? throw new KeyNotFoundException($"Nozzle {id} not found.");

        // The nozzle's own row is excluded, so re-saving its current number does not conflict with
        // itself.
        if (await _db.Nozzles.AnyAsync(n => n.Id != id && n.PumpId == dto.PumpId && n.NozzleNumber == dto.NozzleNumber, ct))
            throw new InvalidOperationException($"Pump already has a nozzle numbered '{dto.NozzleNumber}'.");

        // Status is compared as text, so text that differs from the enum name in any way (even
        // unparseable text) still triggers the open-reading check.
        if (nozzle.TankId != dto.TankId || dto.Status != nozzle.Status.ToString())
        {
            if (await _db.NozzleShiftReadings.AsNoTracking().AnyAsync(r => r.NozzleId == id && r.ClosingReading == null, ct))
                throw new InvalidOperationException("This nozzle has an open, unclosed shift reading — close it first before changing its tank or status.");
        }

        // A form that left the meter field untouched sends back the value it loaded;
        // keep the stored reading then, since it may have moved on in the meantime.
        decimal lastMeterReading = dto.MeterReadingWhenLoaded is decimal loaded && dto.LastMeterReading == loaded
            ? nozzle.LastMeterReading
            : dto.LastMeterReading;
        // The dto is rewritten so the meter checks below and ApplyMeterSettings see the chosen
        // reading. Example: the form loaded 1000 and sends 1000 back, while the stored reading is
        // now 1040; 1040 is kept and the meter-change branch is skipped.
        dto = dto with { LastMeterReading = lastMeterReading };

        if (dto.LastMeterReading != nozzle.LastMeterReading)
        {
            if (dto.LastMeterReading < 0)
                throw new InvalidOperationException("The meter reading cannot be negative.");

            // A nozzle with no readings at all may be set to any non-negative value.
            if (await _db.NozzleShiftReadings.AsNoTracking().AnyAsync(r => r.NozzleId == id, ct))
            {
                if (await _db.NozzleShiftReadings.AsNoTracking().Where(StillClaimsItsNozzle).AnyAsync(r => r.NozzleId == id, ct))
                    throw new InvalidOperationException("This nozzle has a shift reading that is still open or not settled - settle and close that shift before changing its meter reading.");

                // With a stored reading of 5000, a new value of 4800 passes, while 5200 is
                // rejected.
                if (dto.LastMeterReading > nozzle.LastMeterReading)
                    throw new InvalidOperationException($"The meter can't be moved forward by hand (from {nozzle.LastMeterReading:N2} to {dto.LastMeterReading:N2}) - the liters in between would never be billed. Record that fuel in a shift instead. Only a replaced or reset meter may be set lower.");

                // Local time is recorded only when a nozzle with reading history has its meter
                // lowered.
                nozzle.LastMeterReplacedAt = DateTime.Now;
            }
        }

        nozzle.PumpId = dto.PumpId;
        nozzle.TankId = dto.TankId;
        nozzle.NozzleNumber = dto.NozzleNumber;
        nozzle.LastMeterReading = dto.LastMeterReading;
        // Status text that does not parse keeps the current status.
        nozzle.Status = Enum.TryParse<NozzleStatus>(dto.Status, out NozzleStatus status) ? status : nozzle.Status;
        ApplyMeterSettings(nozzle, dto);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateTankAsync(int id, CreateTankDto dto, CancellationToken ct = default)
    {
        Tank tank = await _db.Tanks.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException($"Tank {id} not found.");

        ValidateTankThresholds(dto.CapacityLiters, dto.DeadStockLiters, dto.SafeStockLiters);

        if (tank.IsActive && !dto.IsActive)
        {
            // Every nozzle that feeds this tank is checked, not just one.
            if (await _db.NozzleShiftReadings.AsNoTracking().AnyAsync(r => r.Nozzle.TankId == id && r.ClosingReading == null, ct))
                throw new InvalidOperationException("This tank has a nozzle with an open, unclosed shift reading — close it first before deactivating the tank.");

            // Stock is looked up by the tank's stored product and warehouse, before the dto values
            // replace them.
            decimal onHand = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);
            if (onHand > tank.DeadStockLiters)
                throw new InvalidOperationException($"This tank still has {onHand:N0}L of fuel (above its {tank.DeadStockLiters:N0}L dead stock) — record a Tank Receipt/adjustment to bring it down first, or it would become invisible to fuel reconciliation while still holding real stock.");
        }

        tank.Code = dto.Code;
        tank.Name = dto.Name;
        tank.WarehouseId = dto.WarehouseId;
        tank.ProductId = dto.ProductId;
        tank.CapacityLiters = dto.CapacityLiters;
        tank.DeadStockLiters = dto.DeadStockLiters;
        tank.SafeStockLiters = dto.SafeStockLiters;
        tank.IsActive = dto.IsActive;
        // A zero or negative alert level clears the alert.
        tank.WaterAlertMm = dto.WaterAlertMm > 0 ? dto.WaterAlertMm : null;
        tank.OpeningStockDate = dto.OpeningStockDate;
        await _db.SaveChangesAsync(ct);
    }
}
