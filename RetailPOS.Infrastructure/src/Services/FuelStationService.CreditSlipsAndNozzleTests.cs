/*
 * Records fleet credit sales at fuel nozzles and nozzle meter tests. A credit sale is checked
 * against fleet limits and rules unless it is an emergency transfer or an automation flag turns
 * the checks off; it is then saved and handed to NotifyFleetFillAsync. A meter test compares the
 * metered volume with the test container and passes or fails against a configured tolerance. It
 * then moves the nozzle's last reading forward and, unless the fuel went back into the tank, books
 * the dispensed volume as a stock loss. Both paths work through the shared `_db` context.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// The amount comes from the caller rather than from LitersSold × UnitPrice, so the limit
    /// checks and the stored Amount both use it as given.
    /// </summary>
    private async Task<NozzleCreditSaleDto> CreateSingleSaleAsync(CreateNozzleCreditSaleDto dto, decimal amount, Product product, CancellationToken ct)
    {
        // Both fleet validations are skipped together; either an emergency transfer or the
        // automation flag is enough to bypass them.
        if (!dto.IsEmergencyTransfer && !await AutomationFlagAsync("Automation.SkipFuelCreditLimitChecks", ct))
        {
            await ValidateFleetCreditLimitAsync(dto.CreditVehicleId, amount, ct);
            await ValidateFleetRulesAsync(dto, amount, ct);
        }

        var sale = new NozzleCreditSale
        {
            ShiftSessionId = dto.ShiftSessionId,
            ProductId = dto.ProductId,
            CreditVehicleId = dto.CreditVehicleId,
            LitersSold = dto.LitersSold,
            UnitPrice = dto.UnitPrice,
            Amount = amount,
            EntryTime = DateTime.UtcNow,
            EntryUserId = dto.EntryUserId,
            SlipDate = dto.SlipDate.Date,
            SlipNo = dto.SlipNo,
            IsEmergencyTransfer = dto.IsEmergencyTransfer
        };
        _db.NozzleCreditSales.Add(sale);
        // Saving before notifying gives the sale its generated Id, which the notification and the
        // returned DTO both carry.
        await _db.SaveChangesAsync(ct);

        if (!sale.IsEmergencyTransfer)
            await NotifyFleetFillAsync(sale, ct);

        // The vehicle is read untracked only to supply the plate number for the result.
        var vehicle = await _db.CreditVehicles.AsNoTracking().Include(v => v.Customer)
            .FirstAsync(v => v.Id == dto.CreditVehicleId, ct);
        return new NozzleCreditSaleDto(sale.Id, sale.ProductId, product.Name, sale.CreditVehicleId,
            vehicle.PlateNumber, sale.LitersSold, sale.UnitPrice, sale.Amount, sale.EntryTime,
            sale.SlipDate, sale.SlipNo, sale.IsEmergencyTransfer);
    }

    public async Task<NozzleTestResultDto> RecordNozzleTestAsync(RecordNozzleTestDto dto, CancellationToken ct = default)
    {
        // The nozzle is tracked, so the reading and calibration changes made below are saved with
        // the test.
        var nozzle = await _db.Nozzles.FirstAsync(n => n.Id == dto.NozzleId, ct);

        var openShiftReadingExists = await _db.NozzleShiftReadings
            .AnyAsync(r => r.NozzleId == dto.NozzleId && r.ClosingReading == null, ct);
        if (openShiftReadingExists)
            throw new InvalidOperationException("This nozzle has an open shift reading with no closing value yet - close it (or wait until the shift is settled) before running a meter test, or the test's volume will get folded into that shift's sales total.");

        // Retanked fuel books no stock movement, so the accounting period is not checked for it.
        if (!dto.IsRetanked)
            await _db.EnsurePeriodOpenAsync(dto.TestDate, ct);

        // Example: an opening reading of 1000 and a closing reading of 1020.1 against a 20 L
        // container give 20.1 L dispensed. That is a 0.1 L variance, or 0.5%, which passes at the
        // default tolerance because the check is inclusive.
        var dispensedVolume = dto.ClosingReading - dto.OpeningReading;
        var varianceLiters = dispensedVolume - dto.TestContainerVolume;
        // A container volume of zero makes this decimal division throw.
        var variancePct = varianceLiters / dto.TestContainerVolume * 100m;
        // Pass/fail tolerance comes from settings; defaults to ±0.5%.
        var tolerancePctRaw = await _settingsService.GetValueAsync("FuelStation.NozzleTestTolerancePct", ct);
        // A missing or unparseable setting falls back to the default.
        var tolerancePct = decimal.TryParse(tolerancePctRaw, out var parsedTolerance) ? parsedTolerance : 0.5m;
        var passed = Math.Abs(variancePct) <= tolerancePct;

        var test = new NozzleTest
        {
            NozzleId = dto.NozzleId,
            TestDate = dto.TestDate,
            TesterName = dto.TesterName,
            OpeningReading = dto.OpeningReading,
            ClosingReading = dto.ClosingReading,
            TestContainerVolume = dto.TestContainerVolume,
            IsRetanked = dto.IsRetanked,
            Notes = dto.Notes,
            DispensedVolume = dispensedVolume,
            VarianceLiters = varianceLiters,
            VariancePct = variancePct,
            Passed = passed
        };
        _db.NozzleTests.Add(test);

        // The closing reading becomes the nozzle's reference for its next shift reading.
        nozzle.LastMeterReading = dto.ClosingReading;
        nozzle.LastCalibratedAt = dto.TestDate;

        if (!dto.IsRetanked)
        {
            var warehouseId = await _db.Tanks.AsNoTracking()
                .Where(t => t.Id == nozzle.TankId).Select(t => t.WarehouseId).FirstAsync(ct);
            var productId = await _db.Tanks.AsNoTracking()
                .Where(t => t.Id == nozzle.TankId).Select(t => t.ProductId).FirstAsync(ct);
            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
            // Saved first so the stock movement can reference the generated test Id.
            await _db.SaveChangesAsync(ct);
            // The negative quantity takes the whole dispensed volume out of the tank's warehouse
            // at the product's cost price.
            await _stockService.RecordMovementAsync(
                productId, null, warehouseId, -dispensedVolume, product.BaseUnitId, product.CostPrice,
                StockReferenceType.NozzleTestLoss, test.Id, dto.TestDate, ct);
        }

        // Saves the remaining changes; for non-retanked tests the test and nozzle update were saved above.
        await _db.SaveChangesAsync(ct);
        // No nozzle name is loaded here, so that field is returned as null.
        return new NozzleTestResultDto(
            test.Id, test.NozzleId, null, test.TestDate,
            test.TesterName, test.OpeningReading, test.ClosingReading,
            test.TestContainerVolume, test.DispensedVolume,
            test.VarianceLiters, test.VariancePct, test.Passed, test.IsRetanked, test.Notes);
    }
}
