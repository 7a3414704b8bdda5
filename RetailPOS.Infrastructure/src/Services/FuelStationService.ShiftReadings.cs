using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class FuelStationService : IFuelStationService
{
    // =======================================================================
    //  PRICE-CHANGE SPLIT - when the pump price moves while a nozzle is open,
    //  the reading that is open now is closed at its current meter figure and
    //  a fresh reading is opened at the same meter figure, at the new price.
    // =======================================================================
    public async Task<NozzleShiftReadingDto> SplitReadingForPriceChangeAsync(
        int nozzleShiftReadingId, decimal currentMeterReading, CancellationToken ct = default)
    {
        var reading = await _db.NozzleShiftReadings
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t.Product)
            .FirstOrDefaultAsync(r => r.Id == nozzleShiftReadingId, ct)
            ?? throw new KeyNotFoundException($"Nozzle shift reading {nozzleShiftReadingId} not found.");

        if (reading.ClosingReading != null)
            throw new InvalidOperationException("This reading is already closed - only a currently open reading can be split for a price change.");
        // An equal figure is allowed here, which splits off a closed reading with zero litres.
        if (currentMeterReading < reading.OpeningReading)
            throw new InvalidOperationException("Current meter reading cannot be less than the opening reading — nozzle meters only count up.");

        // The open reading is closed at the same figure the new reading opens at, so no litres are
        // counted in both readings and none are lost between them.
        reading.ClosingReading = currentMeterReading;

        // Whatever the product price is at this moment - this is where the
        // split happens, so "the current price" is the right one.
        var newUnitPrice = await GetCurrentFuelPriceAsync(reading.Nozzle.Tank.ProductId, ct);

        var newReading = new NozzleShiftReading
        {
            ShiftSessionId = reading.ShiftSessionId,
            NozzleId = reading.NozzleId,
            OpeningReading = currentMeterReading,
            UnitPriceAtReading = newUnitPrice
        };
        _db.NozzleShiftReadings.Add(newReading);
        // One save writes both the closed reading and the new reading together, so the new Id is
        // only set after this call.
        await _db.SaveChangesAsync(ct);

        return new NozzleShiftReadingDto(
            newReading.Id,
            newReading.NozzleId,
            reading.Nozzle.NozzleNumber,
            reading.Nozzle.Pump.Name,
            reading.Nozzle.Tank.Product?.Name ?? string.Empty,
            newReading.OpeningReading,
            (decimal?)null,
            newReading.UnitPriceAtReading,
            decimal.Zero,
            decimal.Zero,
            null,
            null,
            null,
            null,
            null);
    }

    // =======================================================================
    //  FUEL PRICE
    // =======================================================================
    // The price in force for a product right now - the newest fuel price row whose EffectiveFrom has been reached, falling back to the product's own SalePrice when no row has ever been saved for it.
    public Task<decimal> GetCurrentFuelPriceAsync(int productId, CancellationToken ct = default)
        => GetFuelPriceAtAsync(productId, DateTime.Now, ct);

    async Task<decimal> GetFuelPriceAtAsync(int productId, DateTime at, CancellationToken ct)
    {
        // EffectiveFrom <= at excludes prices scheduled for the future. When two rows share the
        // same EffectiveFrom, the one with the higher Id wins.
        var current = await _db.FuelPrices.AsNoTracking()
            .Where(p => p.ProductId == productId && p.EffectiveFrom <= at)
            .OrderByDescending(p => p.EffectiveFrom)
            .ThenByDescending(p => p.Id)
            .FirstOrDefaultAsync(ct);
        if (current != null) return current.PricePerLiter;

        var product = await _db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == productId, ct);
        // An unknown product gives a price of zero rather than throwing.
        return product?.SalePrice ?? decimal.Zero;
    }

    // =======================================================================
    //  NOZZLE CALIBRATION
    // =======================================================================
    // The due date is derived here every time it is asked, never stored.
    public static DateTime? CalibrationDue(Nozzle nozzle)
    {
        var interval = nozzle.CalibrationIntervalDays;
        // A missing interval, a zero interval or a negative one all mean the nozzle has no
        // calibration schedule.
        if (interval == null || interval.Value <= 0) return null;
        // A nozzle that has never been calibrated is treated as if it was calibrated one interval
        // ago, which makes it due today. For example, an interval of 30 with no date gives today -
        // 30 + 30 = today.
        var last = nozzle.LastCalibratedAt ?? DateTime.Today.AddDays(-interval.Value);
        return last.Date.AddDays(interval.Value);
    }

    Task<int?> StationOfShiftAsync(int shiftSessionId, CancellationToken ct)
        => _db.ShiftSessions.AsNoTracking()
            .Where(s => s.Id == shiftSessionId)
            .Select(s => s.Terminal.StationWarehouseId)
            .FirstOrDefaultAsync(ct);

    // The body of StartFuelShiftAsync, run under an exclusive app lock so two terminals never open a shift's readings at the same time.
    private async Task<IReadOnlyList<string>> StartFuelShiftCoreAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var warnings = new List<string>();

        async Task<IReadOnlyList<string>> OpenAsync()
        {
            // Only the pumps at the shift's own station.
            var shiftStation = await StationOfShiftAsync(shiftSessionId, ct);

            // Deactivated nozzles are skipped.
            var nozzles = await _db.Nozzles.AsNoTracking()
                .Include(n => n.Tank)
                .Where(n => n.Pump.IsActive && n.Tank.IsActive && n.Tank.WarehouseId == shiftStation)
                .ToListAsync(ct);

            foreach (var nozzle in nozzles)
            {
                // A nozzle that already has a reading for this shift is skipped, so starting the
                // same shift again adds no duplicate readings.
                var already = await _db.NozzleShiftReadings.AnyAsync(
                    r => r.ShiftSessionId == shiftSessionId && r.NozzleId == nozzle.Id, ct);
                if (already) continue;

                var source = await EquipmentProviderBootstrap.FuelVolumeIn(_db, nozzle.Id, nozzle.Tank.WarehouseId);
                var tolerance = await EquipmentProviderBootstrap.ToleranceFor(_db, nozzle.Tank.WarehouseId);
                var dto = await BeginNozzleShiftReadingAsync(shiftSessionId, nozzle.Id, source, tolerance, ct);
                if (dto.ReconciliationWarning != null) warnings.Add(dto.ReconciliationWarning);
            }
            return warnings;
        }

        // SQLite has no sp_getapplock, so the lock is taken in-process instead.
        if (_db.Database.IsSqlite())
        {
            // The wait is 10 seconds, matching the SQL Server @LockTimeout of 10000 ms below.
            using (await InProcessAppLock.AcquireAsync("FuelNozzleActivity", 10_000, ct))
            {
                return await OpenAsync();
            }
        }

        // SQL Server: a session-owned app lock, held on one open connection for the whole body.
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            // The batch holds only the SELECT and no wider transaction, so the Session owner is
            // what keeps the lock on the connection opened above. sp_getapplock returns a negative
            // number on timeout, deadlock or error, and 0 or 1 once the lock is granted.
            var unusedReturn = (await _db.Database.SqlQueryRaw<int>(
                "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 10000; SELECT @result AS [Value];",
                new Microsoft.Data.SqlClient.SqlParameter("@resource", "FuelNozzleActivity")).ToListAsync(ct)).First();
            if (unusedReturn < 0)
                throw new InvalidOperationException("Another terminal is starting a fuel shift or recording a nozzle test right now - try again in a moment.");

            return await OpenAsync();
        }
        finally
        {
            // The release is attempted even when the lock was never granted, and any error it
            // raises is swallowed so that it cannot replace the exception from the body. The
            // connection is closed only after the release, because a session lock belongs to that
            // connection.
            try { await _db.Database.ExecuteSqlRawAsync(
                "EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", "FuelNozzleActivity"); } catch { }
            await _db.Database.CloseConnectionAsync();
        }
    }

    public async Task<IReadOnlyList<string>> StartFuelShiftAsync(int shiftSessionId, CancellationToken ct = default)
    {
        // The demo counter only advances once the shift has actually been started, so a failed start never spends a trial use.
        DemoMode.Check("FuelReadings", 1);
        var result = await StartFuelShiftCoreAsync(shiftSessionId, ct);
        DemoMode.Record("FuelReadings", 1);
        return result;
    }

    // =======================================================================
    //  READINGS
    // =======================================================================
    public async Task<IReadOnlyList<NozzleShiftReadingDto>> GetFuelShiftReadingsAsync(
        int shiftSessionId, CancellationToken ct = default)
    {
        // Rows are ordered by pump code and then by nozzle number, so two readings for one nozzle
        // after a price split have no set order between them.
        var list = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t.Product)
            .Include(r => r.CreditVehicle).ThenInclude(v => v.Customer)
            .Where(r => r.ShiftSessionId == shiftSessionId)
            .OrderBy(r => r.Nozzle.Pump.Code)
            .ThenBy(r => r.Nozzle.NozzleNumber)
            .ToListAsync(ct);
        return list.Select(r => r.ToDto()).ToList();
    }

    // Line total for a fuel sale, with VAT added unless the product is exempt or has no rate.
    public static decimal FuelLineTotal(decimal liters, decimal price, (decimal TaxRate, bool TaxExempt) vat)
        => liters * price * (vat.TaxExempt || vat.TaxRate == decimal.Zero ? decimal.One : decimal.One + vat.TaxRate / 100m);

    // The VAT of a fuel product for FuelLineTotal: its tax rate, and whether no VAT is added on top
    // (the pump price already includes it).
    public static async Task<(decimal TaxRate, bool TaxExempt)> FuelVatAsync(RetailPosDbContext db, int productId, CancellationToken ct)
    {
        var rate = await db.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => p.TaxRate != null ? p.TaxRate.Rate : 0m)
            .FirstOrDefaultAsync(ct);
        var pricesIncludeVat = await db.ZatcaSettings.AsNoTracking().AnyAsync(z => z.PricesIncludeVat, ct);
        return (rate, pricesIncludeVat);
    }

    // Moves the given sales invoices to one date, so bills keyed later carry the time of the sale.
    public static async Task RedateSalesAsync(RetailPosDbContext db, IReadOnlyList<int> salesInvoiceIds, DateTime when, CancellationToken ct)
    {
        var invoices = await db.SalesInvoices.Where(i => salesInvoiceIds.Contains(i.Id)).ToListAsync(ct);
        foreach (var invoice in invoices) invoice.InvoiceDate = when;
        await db.SaveChangesAsync(ct);
    }

    // The time an entry is recorded at: the given time (now when none), never before notBefore nor
    // in the future, and in an open period.
    public static async Task<DateTime> CheckEntryTimeAsync(RetailPosDbContext db, DateTime? at, DateTime? notBefore, CancellationToken ct)
    {
        var when = at ?? DateTime.Now;
        if (notBefore is { } earliest && when < earliest)
            throw new InvalidOperationException($"The time can't be before {earliest:g}.");
        if (when > DateTime.Now.AddMinutes(5))
            throw new InvalidOperationException("The time can't be in the future.");
        await db.EnsurePeriodOpenAsync(when, ct);
        return when;
    }

    // The per-litre discount a fleet customer gets on a product: its active rate for that product,
    // else its active rate for every product, else none.
    private async Task<decimal> FleetDiscountAsync(int customerId, int productId, CancellationToken ct)
    {
        var rates = await _db.FleetRates.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.IsActive && (r.ProductId == productId || r.ProductId == null))
            .Select(r => new { r.ProductId, r.DiscountPerLiter })
            .ToListAsync(ct);
        return rates.OrderByDescending(r => r.ProductId != null).Select(r => r.DiscountPerLiter).FirstOrDefault();
    }

    // Opens one nozzle's reading for the shift at the nozzle's meter and the current pump price. The
    // previous shift's closing figure is checked against that meter; a gap beyond the tolerance is
    // returned as a warning.
    private async Task<(int ReadingId, string? ReconciliationWarning)> BeginNozzleShiftReadingAsync(
        int shiftSessionId, int nozzleId, decimal? lastClosing, decimal tolerance, CancellationToken ct)
    {
        var nozzle = await _db.Nozzles.Include(n => n.Tank).Include(n => n.Pump).FirstAsync(n => n.Id == nozzleId, ct);
        var reading = new NozzleShiftReading
        {
            ShiftSessionId = shiftSessionId,
            NozzleId = nozzleId,
            OpeningReading = nozzle.LastMeterReading,
            UnitPriceAtReading = await GetCurrentFuelPriceAsync(nozzle.Tank!.ProductId, ct),
            RecordedAt = DateTime.Now,
        };
        _db.NozzleShiftReadings.Add(reading);
        await _db.SaveChangesAsync(ct);

        string? warning = null;
        if (lastClosing is { } closing && Math.Abs(closing - nozzle.LastMeterReading) > tolerance)
            warning = $"{nozzle.Pump?.Name} / {nozzle.NozzleNumber}: the last shift closed at {closing:N2} but the meter shows {nozzle.LastMeterReading:N2}.";
        return (reading.Id, warning);
    }

    // =======================================================================
    //  FLEET VEHICLES
    // =======================================================================
    // A vehicle's price for a product: the fixed price of the vehicle's active rate for it, else the
    // current pump price less its customer's discount, never below zero.
    public async Task<decimal> GetFleetPriceAsync(int creditVehicleId, int productId, CancellationToken ct = default)
    {
        var fixedPrice = await _db.FleetRates.AsNoTracking()
            .Where(r => r.CreditVehicleId == creditVehicleId && r.IsActive && r.FixedPricePerLiter != null
                        && (r.ProductId == productId || r.ProductId == null))
            .OrderByDescending(r => r.ProductId != null)
            .Select(r => r.FixedPricePerLiter)
            .FirstOrDefaultAsync(ct);
        if (fixedPrice is { } price) return price;
        var current = await GetCurrentFuelPriceAsync(productId, ct);
        // An unknown vehicle yields the default customer id, and that value is still passed to the
        // discount lookup.
        var customerId = await _db.CreditVehicles.AsNoTracking()
            .Where(v => v.Id == creditVehicleId)
            .Select(v => v.CustomerId)
            .FirstOrDefaultAsync(ct);
        var discount = await FleetDiscountAsync(customerId, productId, ct);
        // For example, a price of 1.20 with a discount of 1.50 gives 0, not -0.30.
        return Math.Max(decimal.Zero, current - discount);
    }

    // Tells the fleet customer about a fill by WhatsApp or SMS when the setting is on.
    private async Task NotifyFleetFillAsync(Domain.Entities.NozzleCreditSale sale, CancellationToken ct)
    {
        try
        {
            // A setting that is missing or cannot be parsed counts as off, just like "false".
            if (!(bool.TryParse(await _settingsService.GetValueAsync(NotifyFleetSetting, ct), out var enabled) && enabled)) return;
            var vehicle = await _db.CreditVehicles.AsNoTracking().Include(v => v.Customer)
                .FirstAsync(v => v.Id == sale.CreditVehicleId, ct);
            var phone = vehicle.Customer?.Phone;
            if (string.IsNullOrWhiteSpace(phone)) return;
            var product = await _db.Products.AsNoTracking().Where(p => p.Id == sale.ProductId).Select(p => p.Name).FirstAsync(ct);
            // The customer's balance plus every sale not yet invoiced, this one included.
            var balance = await _customerService.GetCurrentBalanceAsync(vehicle.CustomerId, ct);
            // This sale is included in the sum only if it has already been saved without an
            // invoice. The null-coalesce covers a sum over no rows.
            var unbilled = await _db.NozzleCreditSales.AsNoTracking()
                .Where(s => s.SalesInvoiceId == null && s.CreditVehicle.CustomerId == vehicle.CustomerId)
                .SumAsync(s => s.Amount, ct);
            var message = $"QuadeLia: {vehicle.PlateNumber} took {sale.LitersSold:N2} L {product} = {sale.Amount:N2}"
                + (string.IsNullOrWhiteSpace(sale.SlipNo) ? "" : $" (slip {sale.SlipNo})")
                + $" on {sale.SlipDate:dd-MMM}. Account balance: {balance + unbilled:N2}.";

            // WhatsApp first; SMS when WhatsApp is not enabled or its send failed (SendTextMessageAsync returns null on success).
            var whatsAppSettings = await _whatsAppService.GetSettingsAsync(ct);
            if (whatsAppSettings?.IsEnabled == true && await _whatsAppService.SendTextMessageAsync(phone, message, ct) == null) return;
            var smsSettings = await _smsService.GetSettingsAsync(ct);
            // An SMS is also sent when WhatsApp is enabled but its send returned an error.
            if (smsSettings?.IsEnabled == true) await _smsService.SendTextMessageAsync(phone, message, ct);
        }
        catch
        {
            // A notification failure must never undo or block a sale that
            // already succeeded.
        }
    }
}

// Where a nozzle's opening figure is checked from: the closing figure of its last closed shift
// reading, and the gap allowed between that and the nozzle's meter.
internal static class EquipmentProviderBootstrap
{
    public const string ToleranceSetting = "FuelStation.ReadingToleranceLiters";

    public static Task<decimal?> FuelVolumeIn(RetailPosDbContext db, int nozzleId, int warehouseId)
        => db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.NozzleId == nozzleId && r.ClosingReading != null && r.Nozzle!.Tank!.WarehouseId == warehouseId)
            .OrderByDescending(r => r.Id)
            .Select(r => r.ClosingReading)
            .FirstOrDefaultAsync();

    public static async Task<decimal> ToleranceFor(RetailPosDbContext db, int warehouseId)
    {
        var value = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == ToleranceSetting).Select(s => s.Value).FirstOrDefaultAsync();
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 0m;
    }
}

// Maps a loaded shift reading (with its nozzle, pump, tank product and credit vehicle) to its DTO.
internal static class FuelStationMapper
{
    public static NozzleShiftReadingDto ToDto(this NozzleShiftReading r)
    {
        var liters = r.ClosingReading is { } closing ? closing - r.OpeningReading - r.TestLiters : 0m;
        return new NozzleShiftReadingDto(
            r.Id, r.NozzleId, r.Nozzle?.NozzleNumber ?? string.Empty, r.Nozzle?.Pump?.Name ?? string.Empty,
            r.Nozzle?.Tank?.Product?.Name ?? string.Empty,
            r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading,
            liters, liters * r.UnitPriceAtReading,
            r.SalesInvoiceId, r.CreditVehicleId, r.CreditVehicle?.PlateNumber, r.CreditVehicle?.Customer?.Name,
            r.Nozzle?.MeterRolloverAt, r.TestLiters);
    }
}
