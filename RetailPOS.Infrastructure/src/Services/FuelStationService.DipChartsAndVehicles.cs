using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Globalization;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Fuel-station (petrol station) back-office: nozzle-based close-shift cash-up,
/// tank dipping/variance, diesel credit fleet billing, and the credit vehicle master.
/// </summary>
public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// Builds the post-reconciliation loss alert shown back to the operator, PLUS a proactive pre-sale
    /// tank-health check (water-level alarm today). Every warning is INFORMATIONAL only and NEVER blocks a
    /// sale. Called from <see cref="RecordTankDipAsync"/> - the event that revealed (or measured) the loss.
    /// </summary>
    private async Task<List<string>> DipWarningsAsync(Tank tank, TankDipReading dip, CancellationToken ct)
    {
        // The list is returned even when empty; every early exit below keeps any water warning
        // already added.
        var warnings = new List<string>();

        // 0) Water at the dip, compared against the tank's configured alarm - purely informational.
        if (tank.WaterAlertMm is decimal waterAlertMm && dip.WaterLevelMm is decimal waterMm && waterMm > waterAlertMm)
            warnings.Add($"Tank '{tank.Name}': {waterMm:N0} mm of water at the dip (limit {waterAlertMm:N0} mm) - check for a leak or contamination before selling from it.");

        // 1) Physical stock = sum of the latest dip's litres of every active tank holding this product.
        var tankIds = await _db.Tanks.AsNoTracking()
            .Where(t => t.ProductId == tank.ProductId && t.WarehouseId == tank.WarehouseId && t.IsActive)
            .Select(t => t.Id).ToListAsync(ct);
        decimal dipSum = 0;
        foreach (var id in tankIds)
        {
            decimal? qty = await _db.TankDipReadings.AsNoTracking().Where(d => d.TankId == id)
                .OrderByDescending(d => d.DipDate).ThenByDescending(d => d.Id)
                .Select(d => d.DipValueLiters).FirstOrDefaultAsync(ct);
            // One uncalibrated tank (no litres on its latest dip) aborts the whole product check,
            // since a partial sum would overstate the loss.
            if (qty == null) return warnings; // a tank isn't calibrated - can't reconcile yet
            dipSum += qty.Value;
        }
        // 2) System quantity (same derivation GetTankDipHistoryAsync uses).
        decimal systemQty = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);
        // The books are compared with the sum over all tanks of the product in this warehouse, not
        // this tank alone, because stock is booked per product and warehouse.
        decimal loss = systemQty - dipSum; // > 0 = books claim more fuel than the tanks physically hold
        if (loss <= 0) return warnings;

        // 3) Fuel the software booked as sold since the last posting for this product.
        var lastMarkerDate = await _db.TankVariancePostings.AsNoTracking()
            .Where(p => p.ProductId == tank.ProductId && p.WarehouseId == tank.WarehouseId)
            .OrderByDescending(p => p.AsOf).Select(p => (DateTime?)p.AsOf).FirstOrDefaultAsync(ct);
        // With no posting yet, the window falls back to the last 30 days of local time, so "sold"
        // covers at most that span.
        DateTime since = lastMarkerDate ?? DateTime.Now.AddDays(-30);
        // Sold = outflow since the marker. A posting IS the marker itself, so it is
        // excluded - only the StockOutflow rows and the credit-fleet CreditSaleOutflow
        // movement count as sold. Magnitude = base-unit out-movement as a positive number.
        decimal? sumBase = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.ProductId == tank.ProductId && e.WarehouseId == tank.WarehouseId && e.TransactionDate > since
                && (e.ReferenceType == StockReferenceType.SaleInvoice || e.ReferenceType == StockReferenceType.SaleVoid))
            .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct);
        // A null sum means no outflow rows at all; it falls through to 0 and the check stops,
        // which also avoids dividing by zero below.
        decimal? rawSold = sumBase == null ? null : -sumBase; // OUT rows sum negative; flip to a positive magnitude
        decimal sold = rawSold ?? 0;
        if (sold <= 0) return warnings;

        // 4) Compare the unexplained loss against the configured alarm threshold (default 0.5%). The
        // InvariantCulture TryParse returns a decimal already in percent units (e.g. 5 for
        // "5") - do NOT divide by 100, or the alarm collapses to 0.05% (nearly every dip duly alerts,
        // flooding the warning list).
        string? setting = await _settingsService.GetValueAsync(DipLossAlertSetting, ct);
        // A missing, unparsable, zero or negative setting falls back to 0.5%.
        decimal limitPct = decimal.TryParse(setting, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0 ? p : 0.5m;
        // Example: books 10,000 L, tanks 9,940 L, sold 8,000 L gives a loss of 60 L, so 0.75%,
        // which alerts at the 0.5% default.
        decimal lossPct = loss / sold * 100m;
        if (lossPct > limitPct)
        {
            string productName = await _db.Products.AsNoTracking().Where(x => x.Id == tank.ProductId).Select(x => x.Name).FirstAsync(ct);
            warnings.Add($"{productName}: the tanks hold {loss:N0} L less than the books ({lossPct:N2}% of the {sold:N0} L sold since {since:d}; alarm at {limitPct:N2}%).");
        }
        return warnings;
    }

    // --- Tank dipping & variance (warehouse-scoped; feeds the Register Variance approval) ---
    public async Task<IReadOnlyList<TankDipReadingDto>> GetTankDipHistoryAsync(int tankId, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tankId, ct)
            ?? throw new KeyNotFoundException($"Tank {tankId} not found.");
        var dips = await _db.TankDipReadings.AsNoTracking().Where(d => d.TankId == tankId)
            .OrderByDescending(d => d.DipDate).ToListAsync(ct);
        decimal systemQty = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);
        // Variance is the dip minus the current system stock for every row, so older dips are
        // compared with today's balance rather than the balance at their own date.
        return dips.Select(d => new TankDipReadingDto(d.Id, tank.Name,
            d.DipDate, d.DipValueLiters, d.WaterLevelMm, systemQty, d.DipValueLiters - systemQty, d.Notes, d.DipReadingMm, null)).ToList();
    }

    /// <summary>
    /// Builds the full dip-chart view for one tank: the stored calibration (dip mm -> liters)
    /// plus the water-alert threshold, and the tank's current system balance.
    /// </summary>
    public async Task<TankDipChartDto> GetDipChartAsync(int tankId, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tankId, ct)
            ?? throw new KeyNotFoundException($"Tank {tankId} not found.");
        var entries = await _db.TankDipChartEntries.AsNoTracking().Where(e => e.TankId == tankId)
            .OrderBy(e => e.DipMm)
            .Select(e => new TankDipChartEntryDto(e.DipMm, e.VolumeLiters))
            .ToListAsync(ct);
        decimal systemQty = await _stockService.GetCurrentStockAsync(tank.ProductId, tank.WarehouseId, ct);
        return new TankDipChartDto(
            tank.Id, tank.Name, tank.CapacityLiters, tank.ShapeType?.ToString() ?? string.Empty, tank.EndCapType?.ToString() ?? string.Empty,
            tank.DiameterMm, tank.LengthMm, tank.WidthMm, tank.HeightMm, entries, tank.ClearanceMm);
    }

    /// <summary>
    /// Generates the dip-chart entries from the tank's calibration geometry (gauge reads MM),
    /// after saving the calibration to the tank. Wipes-then-inserts the chart (same pattern
    /// as <see cref="SaveDipChartEntriesAsync"/>) so regenerating replaces the old rows wholesale.
    /// </summary>
    public async Task<TankDipChartDto> GenerateDipChartAsync(int tankId, TankCalibrationDto calibration, CancellationToken ct = default)
    {
        var tank = await _db.Tanks.FirstOrDefaultAsync(t => t.Id == tankId, ct)
            ?? throw new KeyNotFoundException($"Tank {tankId} not found.");

        if (!Enum.TryParse<TankShapeType>(calibration.ShapeType, out var shape))
            throw new InvalidOperationException("Select a tank shape.");
        TankEndCapType? endCap = string.IsNullOrWhiteSpace(calibration.EndCapType)
            ? null
            : Enum.Parse<TankEndCapType>(calibration.EndCapType!);
        if (calibration.ClearanceMm < 0) throw new InvalidOperationException("Clearance (base plate) cannot be negative.");

        // Generation runs before any field is assigned, so a calculator exception leaves the tank
        // unchanged.
        var generated = TankDipChartCalculator.Generate(
            shape, endCap, calibration.DiameterMm, calibration.LengthMm, calibration.WidthMm, calibration.HeightMm,
            calibration.ClearanceMm);

        tank.ShapeType = shape;
        tank.EndCapType = endCap;
        tank.DiameterMm = calibration.DiameterMm;
        tank.LengthMm = calibration.LengthMm;
        tank.WidthMm = calibration.WidthMm;
        tank.HeightMm = calibration.HeightMm;
        tank.ClearanceMm = calibration.ClearanceMm;
        // The geometry is saved before the chart is rewritten, so a failure in the chart save
        // leaves the new geometry with the old or an empty chart.
        await _db.SaveChangesAsync(ct);

        await SaveDipChartEntriesAsync(tankId, generated, ct);
        // The chart is re-read from the database so the caller sees exactly what was stored,
        // including the system balance.
        return await GetDipChartAsync(tankId, ct);
    }

    /// <summary>
    /// Wipes-then-inserts the whole dip chart for the tank, with the new rows added in
    /// ascending dip-depth order.
    /// </summary>
    public async Task SaveDipChartEntriesAsync(int tankId, IReadOnlyList<TankDipChartEntryDto> entries, CancellationToken ct = default)
    {
        if (!await _db.Tanks.AnyAsync(t => t.Id == tankId, ct))
            throw new KeyNotFoundException($"Tank {tankId} not found.");
        if (entries.Any(e => e.DipMm < 0 || e.VolumeLiters < 0))
            throw new InvalidOperationException("Dip chart entries cannot have negative dip or volume values.");
        // A dipstick can't legitimately show two liter readings for the same dip depth, and allowing
        // the duplicate would make the interpolator (ConvertDipMmToLitersAsync) return whichever
        // segment it hits first - silently ambiguous. Reject up front.
        if (entries.Select(e => e.DipMm).Distinct().Count() != entries.Count)
            throw new InvalidOperationException("Dip chart has duplicate dip (mm) values - each row must be a distinct depth.");

        // The delete runs immediately and outside the SaveChanges below, so a failure while
        // inserting leaves the tank with no chart.
        await _db.TankDipChartEntries.Where(e => e.TankId == tankId).ExecuteDeleteAsync(ct);

        foreach (var e in entries.OrderBy(e => e.DipMm))
            _db.TankDipChartEntries.Add(new TankDipChartEntry { TankId = tankId, DipMm = e.DipMm, VolumeLiters = e.VolumeLiters });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Converts a mm dip reading to liters by piecewise-linear interpolation between the two
    /// nearest stored chart entries. Returns null when the tank has no chart yet, or when the
    /// reading lies outside the chart's range (no extrapolation past the first or last entry).
    /// </summary>
    public async Task<decimal?> ConvertDipMmToLitersAsync(int tankId, decimal dipMm, CancellationToken ct = default)
    {
        var points = await _db.TankDipChartEntries.AsNoTracking().Where(e => e.TankId == tankId).OrderBy(e => e.DipMm).ToListAsync(ct);
        if (points.Count == 0) return null;
        // At or below the first depth, only an exact match returns a volume; shallower readings
        // return null rather than extrapolating.
        if (dipMm <= points[0].DipMm) return dipMm == points[0].DipMm ? points[0].VolumeLiters : null;
        // The same rule applies at the top: only an exact match on the deepest entry returns a
        // volume.
        if (dipMm >= points[^1].DipMm) return dipMm == points[^1].DipMm ? points[^1].VolumeLiters : null;

        // The range checks above ensure some segment contains the reading, so the loop returns
        // before reaching the end.
        for (int i = 0; i < points.Count - 1; i++)
        {
            var lo = points[i];
            var hi = points[i + 1];
            if (dipMm < lo.DipMm || dipMm > hi.DipMm) continue;
            // Equal depths cannot occur after SaveDipChartEntriesAsync rejects duplicates; this
            // line only guards against division by zero.
            if (hi.DipMm == lo.DipMm) return lo.VolumeLiters;
            decimal ratio = (dipMm - lo.DipMm) / (hi.DipMm - lo.DipMm);
            // Example: points (100 mm, 500 L) and (200 mm, 1,100 L) with a 150 mm reading give a
            // ratio of 0.5, so 800 L, rounded to 2 places.
            return Math.Round(lo.VolumeLiters + ratio * (hi.VolumeLiters - lo.VolumeLiters), 2);
        }
        return null;
    }


    // --- Credit Vehicles ---
    public async Task<IReadOnlyList<CreditVehicleDto>> GetCreditVehiclesAsync(CancellationToken ct = default)
        => await _db.CreditVehicles.AsNoTracking()
            .OrderBy(v => v.VehicleCode)
            .Select(v => new CreditVehicleDto(v.Id, v.VehicleCode, v.CustomerId, v.Customer.Name, v.PlateNumber, v.VehicleType, v.IsActive, v.DailyLimitLiters, v.MonthlyLimitLiters, v.MonthlyLimitAmount, v.WeeklyLimitLiters, v.TagCode))
            .ToListAsync(ct);

    public async Task<int> CreateCreditVehicleAsync(CreateCreditVehicleDto dto, CancellationToken ct = default)
    {
        // Plate uniqueness is checked here only, so two concurrent creates can both pass.
        if (await _db.CreditVehicles.AnyAsync(v => v.PlateNumber == dto.PlateNumber, ct))
            throw new InvalidOperationException($"A vehicle with plate number '{dto.PlateNumber}' already exists.");
        // Next code = max existing + 1.
        int code = (await _db.CreditVehicles.Select(v => (int?)v.VehicleCode).MaxAsync(ct) ?? 0) + 1;
        var vehicle = new CreditVehicle { CustomerId = dto.CustomerId, PlateNumber = dto.PlateNumber, VehicleType = dto.VehicleType, IsActive = dto.IsActive, VehicleCode = code, TagCode = dto.TagCode };
        ApplyVehicleLimits(vehicle, dto); // per-vehicle pump-lock limits (all optional = unlimited)
        _db.CreditVehicles.Add(vehicle);
        await _db.SaveChangesAsync(ct);
        return vehicle.Id;
    }

    public async Task UpdateCreditVehicleAsync(int id, CreateCreditVehicleDto dto, CancellationToken ct = default)
    {
        var vehicle = await _db.CreditVehicles.FirstOrDefaultAsync(v => v.Id == id, ct) ?? throw new KeyNotFoundException($"Credit vehicle {id} not found.");
        // The vehicle itself is excluded so that keeping the same plate on update is allowed.
        if (await _db.CreditVehicles.AnyAsync(v => v.Id != id && v.PlateNumber == dto.PlateNumber, ct))
            throw new InvalidOperationException($"A vehicle with plate number '{dto.PlateNumber}' already exists.");
        // A vehicle change of hands with still-unsettled history would silently move that history to the
        // new customer at close-shift settlement, because NozzleShiftReading/NozzleCreditSale record the
        // vehicle + driver but resolve the billing customer live at that time rather than snapshotting it -
        // reassigning now would bill the old fuel to the wrong account. Check both the open-shift,
        // still-unsettled readings and the unsettled credit sales.
        if (vehicle.CustomerId != dto.CustomerId)
        {
            // These open readings resolve the customer at settlement time, so any one of them
            // blocks a customer change.
            bool hasUnsettledReadings = await _db.NozzleShiftReadings.AsNoTracking()
                .Where(StillClaimsItsNozzle).Where(r => r.CreditVehicleId == id).AnyAsync(ct);

            bool hasUnsettledCreditSales = await _db.NozzleCreditSales.AsNoTracking()
                .AnyAsync(s => s.CreditVehicleId == id && s.SalesInvoiceId == null, ct);

            if (hasUnsettledReadings || hasUnsettledCreditSales)
                throw new InvalidOperationException(
                    $"'{vehicle.PlateNumber}' has unsettled fuel activity this shift (or a prior open shift) - reassigning it to a different customer now would bill that fuel to the wrong account. Settle the current shift first, then reassign.");
        }
        vehicle.CustomerId = dto.CustomerId;
        vehicle.PlateNumber = dto.PlateNumber;
        vehicle.VehicleType = dto.VehicleType;
        vehicle.IsActive = dto.IsActive;
        vehicle.TagCode = dto.TagCode;
        ApplyVehicleLimits(vehicle, dto);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Stores the per-vehicle pump-lock limits - an unset or non-positive value = NO LIMIT
    /// (null).</summary>
    private static void ApplyVehicleLimits(CreditVehicle vehicle, CreateCreditVehicleDto dto)
    {
        // Zero or negative values mean "no limit" and are stored as null, so a limit can never be
        // set to 0.
        decimal? Limit(decimal? v) => v.HasValue && v.Value > 0 ? v : null;
        vehicle.DailyLimitLiters = Limit(dto.DailyLimitLiters);
        vehicle.MonthlyLimitLiters = Limit(dto.MonthlyLimitLiters);
        vehicle.MonthlyLimitAmount = Limit(dto.MonthlyLimitAmount);
        vehicle.WeeklyLimitLiters = Limit(dto.WeeklyLimitLiters);
    }

    public async Task DeleteCreditVehicleAsync(int id, CancellationToken ct = default)
    {
        var vehicle = await _db.CreditVehicles.FirstOrDefaultAsync(v => v.Id == id, ct)
            ?? throw new KeyNotFoundException($"Credit vehicle {id} not found.");

        // Drivers carry NO FOREIGN KEY to vehicles, so this guard is the only thing stopping a
        // soft-delete from orphaning driver rows (their vehicle just stops resolving) with no
        // indication why.
        bool hasDrivers = await _db.CreditDrivers.AnyAsync(d => d.CreditVehicleId == id, ct);
        if (hasDrivers)
            throw new InvalidOperationException(
                $"Cannot delete a vehicle that has drivers assigned to it — reassign or delete those drivers first.");

        // A vehicle with any fill-up history (settled or unsettled) is NEVER soft-deleted: past
        // statements and printed invoices reference it and must keep resolving. Deactivate
        // (IsActive = false) instead to retire a vehicle that's been used.
        bool hasAnyReadings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.CreditVehicleId == id).AnyAsync(ct);

        bool hasAnyCreditSales = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.CreditVehicleId == id).AnyAsync(ct);

        if (hasAnyReadings || hasAnyCreditSales)
            throw new InvalidOperationException(
                $"Cannot delete '{vehicle.PlateNumber}' - it has fuel fill-up history (settled or unsettled). Deactivate it instead so past statements/invoices stay intact.");

        // This is a soft delete; the row stays in place for anything that still reads it by Id.
        vehicle.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }
}
