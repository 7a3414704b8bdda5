/*
 * Provides the fuel-station operations over the EF Core context: tanks, pumps and nozzles, fuel
 * prices and repricing of unbilled readings, dip and receipt corrections, dip-chart import, nozzle
 * tests, meter-reading corrections, credit slips and shift settlement views. Most methods load
 * entities, enforce their rules by throwing InvalidOperationException or KeyNotFoundException, and
 * then persist the changes with one SaveChangesAsync call. Stock movements go through the stock
 * service and invoice voids through the sales service. The business day and shift number of each
 * shift are stored as system settings. A reading or slip counts as unsettled while its
 * SalesInvoiceId is null. Corrections, repricing, slip edits and removals act only on such rows,
 * and reopening a settlement voids the invoices and clears those ids.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Implements <see cref="IFuelStationService"/> — tanks, pumps/nozzles, fuel price
/// history and the daily shift/reconciliation flow.
/// </summary>
public partial class FuelStationService : IFuelStationService
{
    /// <summary>
    /// The one database context every method reads through; methods that change data load tracked
    /// entities from it and persist them with SaveChangesAsync.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Stock levels and stock movements, such as opening stock and nozzle-test fuel, go through
    /// this service rather than direct table writes.
    /// </summary>
    private readonly IStockService _stockService;
    /// <summary>
    /// Used here to void the invoices of a shift when its settlement is reopened.
    /// </summary>
    private readonly ISalesService _salesService;
    private readonly IPurchaseInvoiceService _purchaseInvoiceService;
    /// <summary>
    /// Holds the automation flags, the owner alert phone, the shifts-per-day figure and the
    /// per-shift slot values, all read by string key.
    /// </summary>
    private readonly ISystemSettingsService _settingsService;
    /// <summary>
    /// Supplies generated codes for tanks and pumps when numbering is enabled for that entity type.
    /// </summary>
    private readonly INumberingService _numberingService;
    private readonly ICustomerService _customerService;
    /// <summary>
    /// WhatsApp and SMS are the two alert channels that SendLowStockAlertsAsync tries, in that
    /// order.
    /// </summary>
    private readonly IWhatsAppService _whatsAppService;
    private readonly ISmsService _smsService;

    // A reading still claims its nozzle while it is open, or closed with litres not yet billed.
    private static readonly Expression<Func<NozzleShiftReading, bool>> StillClaimsItsNozzle =
        r => r.ClosingReading == null || (r.ClosingReading > r.OpeningReading && r.SalesInvoiceId == null);

    /// <summary>
    /// Public setting keys; values are stored and looked up by these exact strings, so changing a
    /// constant's text leaves any value already stored under the old key unread.
    /// </summary>
    public const string FleetOverdueDaysSetting = "FuelStation.FleetOverdueDays";
    public const string NotifyFleetSetting = "FuelStation.NotifyFleetOnFill";
    public const string DipLossAlertSetting = "FuelStation.DipLossAlertPct";

    /// <summary>
    /// Stores the injected dependencies without checking them; nothing is queried until a method
    /// runs.
    /// </summary>
    public FuelStationService(
        RetailPosDbContext db,
        IStockService stockService,
        ISalesService salesService,
        IPurchaseInvoiceService purchaseInvoiceService,
        ISystemSettingsService settingsService,
        INumberingService numberingService,
        ICustomerService customerService,
        IWhatsAppService whatsAppService,
        ISmsService smsService)
    {
        _db = db;
        _stockService = stockService;
        _salesService = salesService;
        _settingsService = settingsService;
        _purchaseInvoiceService = purchaseInvoiceService;
        _numberingService = numberingService;
        _customerService = customerService;
        _whatsAppService = whatsAppService;
        _smsService = smsService;
    }

    /// <summary>Reads a boolean System Setting, defaulting false when unset/unparsable (opt-in).</summary>
    private async Task<bool> AutomationFlagAsync(string key, CancellationToken ct)
        => bool.TryParse(await _settingsService.GetValueAsync(key, ct), out var v) && v;

    /// <summary>
    /// Sends low-stock warnings to the owner's alert phone: WhatsApp first, SMS when WhatsApp
    /// is off or the send fails. Alert failures never break the calling operation.
    /// </summary>
    private async Task SendLowStockAlertsAsync(IReadOnlyList<string> warnings, CancellationToken ct)
    {
        // Nothing is sent for an empty list, which avoids an alert with only a header line.
        if (warnings.Count == 0)
            return;

        // Any exception from settings, WhatsApp or SMS is swallowed so a failed alert cannot undo
        // or fail the stock operation that raised it.
        try
        {
            // The alert phone is read from settings on every call rather than held in a field.
            var ownerPhone = await _settingsService.GetValueAsync("General.OwnerAlertPhone", ct);
            // With no owner phone configured, alerts are silently dropped.
            if (string.IsNullOrWhiteSpace(ownerPhone))
                return;

            // Each warning goes on its own line under a fixed header; for example, two warnings
            // give a three-line message.
            var message = "QuadeLia Fuel Alert:\n" + string.Join("\n", warnings);

            var whatsAppSettings = await _whatsAppService.GetSettingsAsync(ct);
            // A null settings object counts as disabled, so an unconfigured channel is skipped
            // rather than throwing.
            if (whatsAppSettings?.IsEnabled ?? false)
            {
                // The owner phone goes to WhatsApp as stored, with no formatting applied here.
                var error = await _whatsAppService.SendTextMessageAsync(ownerPhone, message, ct);
                // A null error means WhatsApp accepted the message; only then is SMS skipped. A
                // non-null error falls through to the SMS attempt.
                if (error == null)
                    return;
            }

            // Reached when WhatsApp is disabled, unset or returned an error; the SMS call's result
            // is not inspected, so nothing further happens after it either way.
            var smsSettings = await _smsService.GetSettingsAsync(ct);
            if (smsSettings?.IsEnabled ?? false)
                await _smsService.SendTextMessageAsync(ownerPhone, message, ct);
        }
        catch
        {
        }
    }

    /// <summary>Uses the auto-numbering sequence when enabled for the entity type, else the client's code.</summary>
    private async Task<string> ResolveCodeAsync(string entityType, string clientSuppliedCode, CancellationToken ct)
    {
        // Example: with Tank numbering enabled, the client's code is ignored and the next sequence
        // number is generated and consumed, so every call in that mode uses up one number.
        var format = await _numberingService.GetFormatAsync(entityType, ct);
        // A null format or disabled numbering falls back to the code sent by the client.
        if (format?.IsEnabled ?? false)
            return await _numberingService.GenerateAndConsumeNextNumberAsync(entityType, ct);
        return clientSuppliedCode;
    }

    /// <summary>
    /// Returns every tank ordered by code, each paired with the stock the stock service reports for
    /// the tank's product and warehouse.
    /// </summary>
    public async Task<IReadOnlyList<TankDto>> GetTanksAsync(CancellationToken ct = default)
    {
        // Warehouse and product are included only for their names; a missing one shows as an empty
        // string in the DTO.
        var tanks = await _db.Tanks.AsNoTracking()
            .Include(t => t.Warehouse)
            .Include(t => t.Product)
            .OrderBy(t => t.Code)
            .ToListAsync(ct);

        var result = new List<TankDto>();
        foreach (var t in tanks)
        {
            // Current stock is fetched once per tank, one stock lookup per row.
            var currentStock = await _stockService.GetCurrentStockAsync(t.ProductId, t.WarehouseId, ct);
            // Tanks that share a product and warehouse report the same stock figure, because stock
            // is looked up by that pair and not by tank.
            result.Add(new TankDto(
                t.Id, t.Code, t.Name,
                t.WarehouseId, t.Warehouse?.Name ?? string.Empty,
                t.ProductId, t.Product?.Name ?? string.Empty,
                t.CapacityLiters, t.DeadStockLiters, t.SafeStockLiters,
                currentStock, t.IsActive, t.WaterAlertMm, t.OpeningStockDate));
        }
        return result;
    }

    /// <summary>
    /// Creates a tank and, when opening litres are given, records them as an opening-balance stock
    /// movement after the tank is saved.
    /// </summary>
    public async Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default)
    {
        // The resolved code, not dto.Code, is what gets checked for uniqueness and stored.
        var code = await ResolveCodeAsync("Tank", dto.Code, ct);
        if (await _db.Tanks.AnyAsync(t => t.Code == code, ct))
            throw new InvalidOperationException($"Tank code \"{code}\" is already in use.");

        // Thresholds are validated after the code is resolved, so a rejected tank may still have
        // consumed an auto-number.
        ValidateTankThresholds(dto.CapacityLiters, dto.DeadStockLiters, dto.SafeStockLiters);

        // A water alert of zero or less is stored as null. An opening date is kept only when
        // opening litres are positive; it defaults to the current local time when none is given.
        var tank = new Tank
        {
            Code = code,
            Name = dto.Name,
            WarehouseId = dto.WarehouseId,
            ProductId = dto.ProductId,
            CapacityLiters = dto.CapacityLiters,
            DeadStockLiters = dto.DeadStockLiters,
            SafeStockLiters = dto.SafeStockLiters,
            IsActive = dto.IsActive,
            WaterAlertMm = dto.WaterAlertMm > 0 ? dto.WaterAlertMm : null,
            OpeningStockDate = dto.OpeningStockLiters is > 0 ? dto.OpeningStockDate ?? DateTime.Now : null
        };
        _db.Tanks.Add(tank);
        // Saving first gives the tank its generated Id, which the opening-stock movement uses as
        // its reference.
        await _db.SaveChangesAsync(ct);
        // The opening stock goes into the tank's warehouse in the fuel's base unit, at the given
        // cost per liter or else the fuel's cost price.
        if (dto.OpeningStockLiters is > 0 && tank.OpeningStockDate is { } openedAt)
        {
            var fuel = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == dto.ProductId, ct);
            // Example: 5000 opening litres with no cost given are recorded at the product's
            // CostPrice in its base unit, dated at the tank's opening date, with reference type
            // OpeningBalance and the tank id.
            await _stockService.RecordMovementAsync(fuel.Id, null, dto.WarehouseId, dto.OpeningStockLiters.Value,
                fuel.BaseUnitId, dto.OpeningCostPerLiter ?? fuel.CostPrice, StockReferenceType.OpeningBalance, tank.Id, openedAt, ct);
        }
        // The new tank's database Id is returned whether or not an opening movement was recorded.
        return tank.Id;
    }

    private static void ValidateTankThresholds(decimal capacityLiters, decimal deadStockLiters, decimal safeStockLiters)
    {
        // Required ordering is 0 ≤ dead ≤ safe ≤ capacity, with capacity above zero; for example
        // capacity 10000, safe 2000, dead 500 passes.
        if (capacityLiters <= 0)
            throw new InvalidOperationException("Tank capacity must be greater than zero.");
        // Checks run in order, so capacity 0 with a negative dead stock reports only the capacity
        // error.
        if (deadStockLiters < 0 || safeStockLiters < 0)
            throw new InvalidOperationException("Dead Stock and Safe Stock cannot be negative.");
        if (safeStockLiters > capacityLiters)
            throw new InvalidOperationException("Safe Stock cannot exceed Capacity.");
        if (deadStockLiters > safeStockLiters)
            throw new InvalidOperationException("Dead Stock cannot exceed Safe Stock.");
    }

    public async Task DeleteTankAsync(int id, CancellationToken ct = default)
    {
        // Loaded tracked so the IsDeleted flag set below is written by the save.
        var tank = await _db.Tanks.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException($"Tank {id} not found.");

        // A tank with any nozzle pointing at it cannot be deleted, so nozzles never reference a
        // deleted tank.
        if (await _db.Nozzles.AnyAsync(n => n.TankId == id, ct))
            throw new InvalidOperationException("Cannot delete a tank that has nozzles assigned to it — reassign or delete those nozzles first.");

        // Deletion is a soft delete; the row stays for history.
        tank.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Follows the same steps as tank creation: resolve the code, reject a duplicate, insert, and
    /// return the generated Id.
    /// </summary>
    public async Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default)
    {
        var code = await ResolveCodeAsync("Pump", dto.Code, ct);
        if (await _db.Pumps.AnyAsync(p => p.Code == code, ct))
            throw new InvalidOperationException($"Pump code \"{code}\" is already in use.");

        // Pumps carry no thresholds; only code, name, warehouse and the active flag are set.
        var pump = new Pump
        {
            Code = code,
            Name = dto.Name,
            WarehouseId = dto.WarehouseId,
            IsActive = dto.IsActive
        };
        _db.Pumps.Add(pump);
        await _db.SaveChangesAsync(ct);
        return pump.Id;
    }

    public async Task UpdatePumpAsync(int id, CreatePumpDto dto, CancellationToken ct = default)
    {
        // Tracked load, so the field assignments below are saved without an explicit Update call.
        var pump = await _db.Pumps.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Pump {id} not found.");

        // The open-reading check runs only on an active-to-inactive change, so editing an already
        // inactive pump or keeping it active is never blocked.
        if (pump.IsActive && !dto.IsActive)
        {
            // The check goes from each reading through its nozzle to the pump, so any nozzle of
            // this pump with an open reading blocks deactivation.
            if (await _db.NozzleShiftReadings.AsNoTracking()
                    .AnyAsync(r => r.Nozzle.PumpId == id && r.ClosingReading == null, ct))
                throw new InvalidOperationException("This pump has a nozzle with an open, unclosed shift reading — close it first before deactivating the pump.");
        }

        // The code is taken from the DTO as given; unlike create, no auto-numbering or uniqueness
        // check runs on update.
        pump.Code = dto.Code;
        pump.Name = dto.Name;
        pump.WarehouseId = dto.WarehouseId;
        pump.IsActive = dto.IsActive;
        // Name, warehouse and active flag are overwritten with the DTO values in the same save as
        // the code.
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeletePumpAsync(int id, CancellationToken ct = default)
    {
        // Tracked load, so the IsDeleted flag set below is saved.
        var pump = await _db.Pumps.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Pump {id} not found.");

        // A pump with any nozzle cannot be soft-deleted.
        if (await _db.Nozzles.AnyAsync(n => n.PumpId == id, ct))
            throw new InvalidOperationException("Cannot delete a pump that has nozzles assigned to it — reassign or delete those nozzles first.");

        // Soft delete, as with tanks; the pump row remains.
        pump.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Lists nozzles with their pump, tank and fuel names plus their meter and calibration details.
    /// </summary>
    public async Task<IReadOnlyList<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default)
    {
        // Sorted by pump code and then nozzle number, so nozzles of one pump appear together in
        // number order.
        var nozzles = await _db.Nozzles.AsNoTracking()
            .Include(n => n.Pump)
            .Include(n => n.Tank).ThenInclude(t => t.Product)
            .OrderBy(n => n.Pump.Code)
            .ThenBy(n => n.NozzleNumber)
            .ToListAsync(ct);

        // Status is sent as its enum name, and CalibrationDue(n) is evaluated for each nozzle in
        // memory after the query.
        return nozzles.Select(n => new NozzleDto(
            n.Id, n.PumpId, n.Pump.Name, n.TankId, n.Tank.Name,
            n.Tank.Product != null ? n.Tank.Product.Name : string.Empty,
            n.NozzleNumber, n.Status.ToString(), n.LastMeterReading, n.LastCalibratedAt,
            n.MeterRolloverAt, n.CalibrationIntervalDays, n.StampingCertificateNo, n.StampingValidUntil,
            CalibrationDue(n), n.LastMeterReplacedAt)).ToList();
    }

    /// <summary>
    /// Validates the meter settings in the DTO and copies them onto the nozzle; if either check
    /// throws, the nozzle is left unchanged.
    /// </summary>
    private static void ApplyMeterSettings(Nozzle nozzle, CreateNozzleDto dto)
    {
        // A rollover limit must be positive and not below the current reading; for example a
        // reading of 1500 with a limit of 1000 is rejected. A null limit skips this check.
        if (dto.MeterRolloverAt is decimal rollover && (rollover <= 0 || rollover < dto.LastMeterReading))
            throw new InvalidOperationException("The rollover value must be above the meter's current reading (e.g. 999999.99).");
        // Zero is allowed here and means no scheduled test; only negatives are rejected.
        if (dto.CalibrationIntervalDays < 0)
            throw new InvalidOperationException("The meter test interval can't be negative.");

        // A null rollover in the DTO clears any limit set earlier.
        nozzle.MeterRolloverAt = dto.MeterRolloverAt;
        // Zero means no scheduled meter test, so it is stored as null rather than 0.
        nozzle.CalibrationIntervalDays = dto.CalibrationIntervalDays > 0 ? dto.CalibrationIntervalDays : null;
        // Blank or whitespace certificate numbers are stored as null; others are trimmed.
        nozzle.StampingCertificateNo = string.IsNullOrWhiteSpace(dto.StampingCertificateNo) ? null : dto.StampingCertificateNo.Trim();
        // The stamping expiry is copied as given, including null.
        nozzle.StampingValidUntil = dto.StampingValidUntil;
    }

    public async Task DeleteNozzleAsync(int id, CancellationToken ct = default)
    {
        // Tracked load, so the IsDeleted flag set below is saved.
        var nozzle = await _db.Nozzles.FirstOrDefaultAsync(n => n.Id == id, ct)
            ?? throw new KeyNotFoundException($"Nozzle {id} not found.");

        // A nozzle with any recorded shift reading, open or closed, is kept so readings keep their
        // nozzle.
        if (await _db.NozzleShiftReadings.AnyAsync(r => r.NozzleId == id, ct))
            throw new InvalidOperationException("Cannot delete a nozzle that has shift readings recorded against it.");

        // Soft delete; the nozzle row stays in the table.
        nozzle.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records a new price and returns a warning for every open reading on that fuel, since
    /// those will settle at the old price unless split.
    /// </summary>
    public async Task<IReadOnlyList<string>> SetFuelPriceAsync(SetFuelPriceDto dto, CancellationToken ct = default)
    {
        // Zero and negative prices are rejected before anything is added to the context.
        if (dto.PricePerLiter <= 0)
            throw new InvalidOperationException("Price per liter must be greater than zero.");

        // A new price row is added each time, leaving earlier rows and their EffectiveFrom in
        // place. Unlike the correction methods, this one does not reprice unbilled readings; it
        // only reports the open ones.
        _db.FuelPrices.Add(new FuelPrice
        {
            ProductId = dto.ProductId,
            PricePerLiter = dto.PricePerLiter,
            EffectiveFrom = dto.EffectiveFrom
        });
        // The price is saved before open readings are queried, so the new price is stored even
        // when warnings follow; the warnings never block or roll back the change.
        await _db.SaveChangesAsync(ct);

        // Only readings with no closing value count as open; readings already closed are not
        // reported.
        var openReadings = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank)
            .Where(r => r.ClosingReading == null && r.Nozzle.Tank.ProductId == dto.ProductId)
            .ToListAsync(ct);

        // One warning per open reading whose nozzle's tank holds this product; missing pump or
        // nozzle data shows as "?" or blank rather than failing. An empty list means no open
        // reading is affected.
        return openReadings
            .Select(r => $"{r.Nozzle?.Pump?.Name ?? "?"} / Nozzle {r.Nozzle?.NozzleNumber} has an open reading that will settle at its OLD price unless split now.")
            .ToList();
    }

    // =======================================================================
    //  PRICE CORRECTIONS
    // =======================================================================
    /// <summary>Corrects a price already set; returns how many unsettled readings were repriced.</summary>
    public async Task<int> UpdateFuelPriceAsync(UpdateFuelPriceDto dto, CancellationToken ct = default)
    {
        // Zero and negative prices are rejected before the price row is loaded.
        if (dto.PricePerLiter <= 0)
            throw new InvalidOperationException("Price per liter must be greater than zero.");
        // Tracked load, so the changed price and date are saved.
        var price = await _db.FuelPrices.FirstOrDefaultAsync(p => p.Id == dto.Id, ct)
            ?? throw new KeyNotFoundException($"Fuel price {dto.Id} not found.");
        price.PricePerLiter = dto.PricePerLiter;
        price.EffectiveFrom = dto.EffectiveFrom;
        await _db.SaveChangesAsync(ct);
        // After the save, every unbilled reading of the product is priced again; moving
        // EffectiveFrom can therefore change which price a reading falls under.
        return await RepriceUnsettledReadingsAsync(price.ProductId, ct);
    }

    /// <summary>Deletes a price; returns how many unsettled readings were repriced.</summary>
    public async Task<int> DeleteFuelPriceAsync(int id, CancellationToken ct = default)
    {
        // Tracked load, so Remove can delete the row.
        var price = await _db.FuelPrices.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Fuel price {id} not found.");
        _db.FuelPrices.Remove(price);
        await _db.SaveChangesAsync(ct);
        // price.ProductId is still readable after removal because the object stays in memory;
        // unbilled readings then take whatever GetFuelPriceAtAsync returns for their time.
        return await RepriceUnsettledReadingsAsync(price.ProductId, ct);
    }

    // Readings not yet billed take the price in force when they were recorded.
    private async Task<int> RepriceUnsettledReadingsAsync(int productId, CancellationToken ct)
    {
        // Tracked query, so price changes are saved; open and closed readings are both included as
        // long as no invoice is attached.
        var readings = await _db.NozzleShiftReadings
            .Where(r => r.SalesInvoiceId == null && r.Nozzle!.Tank!.ProductId == productId)
            .ToListAsync(ct);
        var repriced = 0;
        foreach (var r in readings)
        {
            // One price lookup per reading, each made at that reading's RecordedAt.
            var price = await GetFuelPriceAtAsync(productId, r.RecordedAt, ct);
            // Readings already at the looked-up price are neither changed nor counted; for
            // example, 10 unbilled readings of which 3 change return 3.
            if (price == r.UnitPriceAtReading) continue;
            r.UnitPriceAtReading = price;
            repriced++;
        }
        // One save covers all repriced readings; when none changed, there is nothing to write.
        await _db.SaveChangesAsync(ct);
        return repriced;
    }

    // =======================================================================
    //  DIPS, RECEIPTS AND DIP CHARTS
    // =======================================================================
    public async Task UpdateTankDipAsync(int id, CreateTankDipReadingDto dto, CancellationToken ct = default)
    {
        var dip = await _db.TankDipReadings.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new KeyNotFoundException($"Tank dip {id} not found.");
        // All checks run before any field changes, so a rejected edit leaves the dip as it was.
        if (dto.DipValueLiters < 0)
            throw new InvalidOperationException("The dip can't be negative.");
        // The capacity limit comes from the DTO's tank, which may differ from the dip's current
        // one; for example, 12000 L against a 10000 L tank is rejected.
        var tank = await _db.Tanks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == dto.TankId, ct)
            ?? throw new KeyNotFoundException($"Tank {dto.TankId} not found.");
        if (dto.DipValueLiters > tank.CapacityLiters)
            throw new InvalidOperationException($"The dip ({dto.DipValueLiters:N2} L) is more than tank '{tank.Name}' holds ({tank.CapacityLiters:N2} L).");
        // Moving a dip to another tank is allowed, and every field is overwritten with the DTO
        // value, nulls included.
        dip.TankId = dto.TankId;
        dip.DipDate = dto.DipDate;
        dip.DipValueLiters = dto.DipValueLiters;
        dip.DipReadingMm = dto.DipReadingMm;
        dip.WaterLevelMm = dto.WaterLevelMm;
        dip.Notes = dto.Notes;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteTankDipAsync(int id, CancellationToken ct = default)
    {
        var dip = await _db.TankDipReadings.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new KeyNotFoundException($"Tank dip {id} not found.");
        // Hard delete: the dip row is removed, not flagged.
        _db.TankDipReadings.Remove(dip);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Corrects the dips and the lorry checks of a receipt. What the purchase invoice holds
    /// (tank, supplier, quantity, cost) can't change here: that invoice is voided and the
    /// receipt recorded again.
    /// </summary>
    public async Task<TankReceiptDto> UpdateTankReceiptAsync(int id, CreateTankReceiptDto dto, int userId, CancellationToken ct = default)
    {
        // Tank, supplier and purchase invoice are loaded for the capacity check and for the
        // returned DTO.
        var receipt = await _db.TankReceipts.Include(r => r.Tank).Include(r => r.Supplier).Include(r => r.PurchaseInvoice)
            .FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new KeyNotFoundException($"Tank receipt {id} not found.");
        // The invoice-bearing fields must match the stored receipt exactly; any difference is
        // rejected instead of being applied.
        if (dto.TankId != receipt.TankId || dto.SupplierId != receipt.SupplierId
            || dto.SupplierStatedQuantityLiters != receipt.SupplierStatedQuantityLiters)
            throw new InvalidOperationException("The tank, supplier and quantity are on the purchase invoice - void that invoice and record the delivery again.");
        // Example: a dip before of 3000 and a dip after of 2500 is rejected; equal dips pass.
        if (dto.DipAfterLiters < dto.DipBeforeLiters)
            throw new InvalidOperationException("Dip After cannot be less than Dip Before - the fuel level can't drop during a delivery.");
        // Only the after dip is checked against the tank's capacity.
        if (dto.DipAfterLiters > receipt.Tank!.CapacityLiters)
            throw new InvalidOperationException($"Dip After ({dto.DipAfterLiters:N2} L) exceeds tank '{receipt.Tank.Name}' capacity ({receipt.Tank.CapacityLiters:N2} L).");
        receipt.ReceiptDate = dto.ReceiptDate;
        receipt.DipBeforeLiters = dto.DipBeforeLiters;
        receipt.DipAfterLiters = dto.DipAfterLiters;
        // When Blank returns null, the stored supplier invoice number is kept, so this field can
        // be changed here but not cleared.
        receipt.SupplierInvoiceNo = Blank(dto.SupplierInvoiceNo) ?? receipt.SupplierInvoiceNo;
        // Lorry and density fields change only when decanting details are sent; without them the
        // stored checks stay as they are.
        if (dto.Decanting is { } d)
        {
            // These fields take Blank's result directly with no fallback, so a value that Blank
            // maps to null clears what was stored.
            receipt.TankLorryNo = Blank(d.TankLorryNo);
            receipt.DriverName = Blank(d.DriverName);
            receipt.SealNumbers = Blank(d.SealNumbers);
            receipt.SealsIntact = d.SealsIntact;
            receipt.InvoiceDensity = d.InvoiceDensity;
            receipt.ObservedDensity = d.ObservedDensity;
            receipt.TemperatureC = d.TemperatureC;
        }
        await _db.SaveChangesAsync(ct);
        // Supplier and invoice number fall back to empty strings, and the invoice total to 0, when
        // those rows are absent.
        return new TankReceiptDto(
            receipt.Id, receipt.Tank.Name, receipt.Supplier?.Name ?? string.Empty, receipt.ReceiptDate,
            receipt.DipBeforeLiters, receipt.DipAfterLiters,
            receipt.SupplierStatedQuantityLiters, receipt.VarianceLiters,
            receipt.PurchaseInvoice?.InvoiceNo ?? string.Empty, receipt.PurchaseInvoice?.TotalAmount ?? 0m, DecantingOf(receipt), null);
    }

    /// <summary>
    /// Reads a dip-chart file of "dip mm, litres" lines (comma, semicolon or tab separated).
    /// Lines that are not two numbers are skipped; litres that fall as the dip rises are warned of.
    /// </summary>
    public Task<DipChartImportDto> ParseDipChartAsync(string fileName, byte[] content, CancellationToken ct = default)
    {
        // A null content array is read as empty text, which ends with the no-lines warning below.
        var text = System.Text.Encoding.UTF8.GetString(content ?? Array.Empty<byte>());
        var entries = new List<TankDipChartEntryDto>();
        var warnings = new List<string>();
        var skipped = 0;
        // Carriage returns are removed first, so files with CRLF and LF line endings split the
        // same way.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // The separator is chosen per line: tab if present, else semicolon, else comma; for
            // example, "1200;8450" splits on the semicolon.
            var cells = line.Split(line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : ',')
                .Select(c => c.Trim().Trim('"')).ToArray();
            // Numbers parse with the invariant culture, so the dot is the decimal mark. A header
            // row such as "mm,litres" fails and counts as skipped, and cells after the second are
            // ignored.
            if (cells.Length < 2
                || !decimal.TryParse(cells[0], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var mm)
                || !decimal.TryParse(cells[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var liters))
            {
                skipped++;
                continue;
            }
            entries.Add(new TankDipChartEntryDto(mm, liters));
        }
        // Rows are sorted after parsing, so the file may list them in any order; duplicate dips
        // are all kept.
        entries = entries.OrderBy(e => e.DipMm).ToList();
        // Each row is compared with the one before it; for example, 500 mm at 4000 L after 400 mm
        // at 4100 L adds a warning, but the row is still kept. Equal volumes pass.
        for (var i = 1; i < entries.Count; i++)
            if (entries[i].VolumeLiters < entries[i - 1].VolumeLiters)
                warnings.Add($"{fileName}: {entries[i].DipMm} mm holds less than {entries[i - 1].DipMm} mm.");
        if (entries.Count == 0)
            warnings.Add($"{fileName}: no dip / litre lines found.");
        // Nothing here is awaited; the result is returned as an already completed task.
        return Task.FromResult(new DipChartImportDto(entries, skipped, warnings));
    }

    // =======================================================================
    //  NOZZLE TESTS
    // =======================================================================
    /// <summary>
    /// Deletes a nozzle test. The fuel a test took out of the tank (not poured back) goes back
    /// into stock; a warning is returned when the nozzle's meter has moved on since the test.
    /// </summary>
    public async Task<string?> DeleteNozzleTestAsync(int id, CancellationToken ct = default)
    {
        // Nozzle and tank are loaded to know where the fuel goes and to compare the meter
        // afterwards.
        var test = await _db.NozzleTests.Include(t => t.Nozzle).ThenInclude(n => n!.Tank)
            .FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new KeyNotFoundException($"Nozzle test {id} not found.");
        // Retanked tests already returned their fuel, so only other tests record a movement; a
        // test whose nozzle or tank is missing also skips it.
        if (!test.IsRetanked && test.Nozzle?.Tank is { } tank)
        {
            var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == tank.ProductId, ct);
            // The movement uses the test's DispensedVolume at the product's current CostPrice,
            // dated at the test date, with reference type NozzleTestLoss and the test id.
            await _stockService.RecordMovementAsync(
                tank.ProductId, null, tank.WarehouseId, test.DispensedVolume, product.BaseUnitId, product.CostPrice,
                StockReferenceType.NozzleTestLoss, test.Id, test.TestDate, ct);
        }
        _db.NozzleTests.Remove(test);
        await _db.SaveChangesAsync(ct);
        // The warning compares the nozzle's current meter with the test's closing figure; for
        // example, a meter at 15230 against a test closing at 15200 returns it. The meter itself
        // is not rolled back.
        return test.Nozzle != null && test.Nozzle.LastMeterReading != test.ClosingReading
            ? $"The nozzle's meter has moved on since this test ({test.Nozzle.LastMeterReading:N2}); it is left as it is."
            : null;
    }

    // =======================================================================
    //  READING CORRECTIONS
    // =======================================================================
    /// <summary>Pump operator saves a closing meter reading for a nozzle shift reading.</summary>
    public async Task SaveClosingReadingAsync(int nozzleShiftReadingId, SaveClosingReadingDto dto, CancellationToken ct = default)
    {
        // Nozzle and shift are loaded so the shift status can be checked and the nozzle's meter
        // updated in the same save.
        var reading = await _db.NozzleShiftReadings.Include(r => r.Nozzle).Include(r => r.ShiftSession)
            .FirstOrDefaultAsync(r => r.Id == nozzleShiftReadingId, ct)
            ?? throw new KeyNotFoundException($"Nozzle shift reading {nozzleShiftReadingId} not found.");
        // Checks run in order: already settled, then shift not open (a missing shift counts as not
        // open), then a meter going backwards.
        if (reading.SalesInvoiceId != null)
            throw new InvalidOperationException("This reading is already settled.");
        if (reading.ShiftSession?.Status != ShiftStatus.Open)
            throw new InvalidOperationException("The shift of this reading is closed.");
        // A closing equal to the opening is allowed and means no litres sold.
        if (dto.ClosingReading < reading.OpeningReading)
            throw new InvalidOperationException("The closing reading cannot be less than the opening reading - nozzle meters only count up.");
        // Vehicle and test litres are overwritten with the DTO values, so saving again replaces
        // them rather than adding to them.
        reading.ClosingReading = dto.ClosingReading;
        reading.CreditVehicleId = dto.CreditVehicleId;
        reading.TestLiters = dto.TestLiters;
        // RecordedAt becomes the local current time; repricing and the usual-litres query both
        // read this field.
        reading.RecordedAt = DateTime.Now;
        // The nozzle's last meter reading follows this closing figure in the same save.
        reading.Nozzle!.LastMeterReading = dto.ClosingReading;
        await _db.SaveChangesAsync(ct);
    }

    public async Task CorrectOpeningReadingAsync(int nozzleShiftReadingId, decimal newOpeningReading, int userId, string reason, CancellationToken ct = default)
    {
        // A missing or already settled reading throws before the reason is checked.
        var reading = await UnsettledReadingAsync(nozzleShiftReadingId, ct);
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for the correction.");
        // Zero is accepted; only negative readings are rejected.
        if (newOpeningReading < 0)
            throw new InvalidOperationException("A meter reading can't be negative.");
        // With no closing yet, any non-negative opening is accepted; with a closing of 15200, an
        // opening of 15250 is rejected.
        if (reading.ClosingReading is { } closing && newOpeningReading > closing)
            throw new InvalidOperationException("The opening reading can't be more than the closing reading.");
        // The reading has no place for who corrected it and why, so the audit trail keeps both.
        _db.AuditLogEntries.Add(new AuditLogEntry
        {
            UserId = userId > 0 ? userId : null, Module = "FuelStation", Action = AuditAction.Edit,
            RecordType = nameof(NozzleShiftReading), RecordId = reading.Id,
            OldValuesJson = System.Text.Json.JsonSerializer.Serialize(new { reading.OpeningReading }),
            NewValuesJson = System.Text.Json.JsonSerializer.Serialize(new { OpeningReading = newOpeningReading, reason = reason.Trim() }),
            Timestamp = DateTime.UtcNow
        });
        // The new value is set after the audit entry captured the old one, and both are written in
        // one save. A userId of zero or less is logged as no user.
        reading.OpeningReading = newOpeningReading;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Corrects an unsettled reading; returns the warnings the correction raised.</summary>
    public async Task<IReadOnlyList<string>> CorrectNozzleReadingAsync(CorrectNozzleReadingDto dto, CancellationToken ct = default)
    {
        // Throws for a missing or settled reading before the DTO is validated.
        var reading = await UnsettledReadingAsync(dto.ReadingId, ct);
        // Null closing or test values pass these checks, because comparisons with null are false.
        if (dto.OpeningReading < 0 || dto.ClosingReading < 0 || dto.TestLiters < 0)
            throw new InvalidOperationException("Readings can't be negative.");
        if (dto.ClosingReading is { } closing && closing < dto.OpeningReading)
            throw new InvalidOperationException("The closing reading cannot be less than the opening reading.");
        // Test litres left null keep the stored figure, which is then checked against the new
        // meter movement.
        var test = dto.TestLiters ?? reading.TestLiters;
        // Example: opening 1000, closing 1100 and test 120 is rejected, because the meter moved
        // only 100.
        if (dto.ClosingReading is { } c && test > c - dto.OpeningReading)
            throw new InvalidOperationException("The test litres can't be more than the litres the meter moved.");

        var warnings = new List<string>();
        // The previous closed reading of the same nozzle is found by Id, not by time; a mismatch
        // only adds a warning and never blocks the save.
        var previous = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.NozzleId == reading.NozzleId && r.Id < reading.Id && r.ClosingReading != null)
            .OrderByDescending(r => r.Id).Select(r => r.ClosingReading).FirstOrDefaultAsync(ct);
        if (previous is { } p && p != dto.OpeningReading)
            warnings.Add($"The opening {dto.OpeningReading:N2} differs from the previous closing {p:N2}.");

        reading.OpeningReading = dto.OpeningReading;
        // A null closing in the DTO leaves the reading open.
        reading.ClosingReading = dto.ClosingReading;
        reading.TestLiters = test;
        // The nozzle's meter follows its newest reading.
        var newest = !await _db.NozzleShiftReadings.AnyAsync(r => r.NozzleId == reading.NozzleId && r.Id > reading.Id, ct);
        // The nozzle's meter moves only for its newest reading by Id, and only when a closing
        // figure is given.
        if (newest && dto.ClosingReading is { } last)
            reading.Nozzle!.LastMeterReading = last;
        await _db.SaveChangesAsync(ct);
        return warnings;
    }

    /// <summary>A nozzle that sold nothing: its open reading closes at the opening figure.</summary>
    public async Task MarkReadingNotUsedAsync(int nozzleShiftReadingId, CancellationToken ct = default)
    {
        var reading = await UnsettledReadingAsync(nozzleShiftReadingId, ct);
        if (reading.ClosingReading != null)
            throw new InvalidOperationException("This reading is already closed.");
        // Closing at the opening gives zero litres, so StillClaimsItsNozzle stops counting the
        // reading and RemoveReopenedReadingsAsync will match it.
        reading.ClosingReading = reading.OpeningReading;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Removes a shift's unsettled readings that sold nothing; returns how many went.</summary>
    public async Task<int> RemoveReopenedReadingsAsync(int shiftSessionId, CancellationToken ct = default)
    {
        // Matches the shift's open readings and its closed ones with no meter movement, never
        // billed ones; readings that sold litres stay.
        var readings = await _db.NozzleShiftReadings
            .Where(r => r.ShiftSessionId == shiftSessionId && r.SalesInvoiceId == null
                        && (r.ClosingReading == null || r.ClosingReading == r.OpeningReading))
            .ToListAsync(ct);
        // Hard delete of the matched rows; with no match, the method still saves and returns 0.
        _db.NozzleShiftReadings.RemoveRange(readings);
        await _db.SaveChangesAsync(ct);
        return readings.Count;
    }

    /// <summary>
    /// Shared guard for the correction methods: loads a tracked reading with its nozzle, or throws
    /// for an unknown id or a reading already on an invoice.
    /// </summary>
    private async Task<NozzleShiftReading> UnsettledReadingAsync(int id, CancellationToken ct)
    {
        var reading = await _db.NozzleShiftReadings.Include(r => r.Nozzle).FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw new KeyNotFoundException($"Nozzle shift reading {id} not found.");
        if (reading.SalesInvoiceId != null)
            throw new InvalidOperationException("This reading is already settled - reopen the shift's settlement first.");
        return reading;
    }

    // =======================================================================
    //  SETTLEMENT CORRECTIONS
    // =======================================================================
    /// <summary>Reopens a settled shift; returns how many of its postings were voided.</summary>
    public async Task<int> ReopenShiftSettlementAsync(int shiftSessionId, int userId, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for reopening.");
        // Only the shift's billed readings and slips are loaded, tracked so their invoice ids can
        // be cleared.
        var readings = await _db.NozzleShiftReadings.Where(r => r.ShiftSessionId == shiftSessionId && r.SalesInvoiceId != null).ToListAsync(ct);
        var slips = await _db.NozzleCreditSales.Where(s => s.ShiftSessionId == shiftSessionId && s.SalesInvoiceId != null).ToListAsync(ct);
        // Ids are made distinct because one invoice can carry several readings and slips; for
        // example, 4 readings and 2 slips on one invoice are voided once, and the method returns
        // 1.
        var invoiceIds = readings.Select(r => r.SalesInvoiceId!.Value).Concat(slips.Select(s => s.SalesInvoiceId!.Value)).Distinct().ToList();
        // If a void throws, the method stops before any invoice ids are cleared here.
        foreach (var invoiceId in invoiceIds)
            await _salesService.VoidInvoiceAsync(invoiceId, userId, reason, ct);
        foreach (var r in readings) r.SalesInvoiceId = null;
        foreach (var s in slips) s.SalesInvoiceId = null;
        // With their invoice ids cleared, the readings and slips count as unsettled again, so
        // corrections and SettleShiftAgainAsync can act on them.
        await _db.SaveChangesAsync(ct);
        return invoiceIds.Count;
    }

    /// <summary>
    /// Runs settlement again through SettleFuelShiftAsync with the payment argument fixed to
    /// "Cash".
    /// </summary>
    public Task<FuelShiftSettleResultDto> SettleShiftAgainAsync(int shiftSessionId, int salesPersonUserId, CancellationToken ct = default)
        => SettleFuelShiftAsync(shiftSessionId, salesPersonUserId, "Cash", ct);

    public async Task<IReadOnlyList<PumpShiftDto>> GetPumpShiftsAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // The end is midnight after the 'to' day, so every shift opened on that day is included
        // whatever its time.
        var end = to.Date.AddDays(1);
        // Only shifts with at least one nozzle reading or credit slip are listed, newest first.
        var shifts = await _db.ShiftSessions.AsNoTracking().Include(s => s.User)
            .Where(s => s.OpenedAt >= from.Date && s.OpenedAt < end
                        && (_db.NozzleShiftReadings.Any(r => r.ShiftSessionId == s.Id) || _db.NozzleCreditSales.Any(c => c.ShiftSessionId == s.Id)))
            .OrderByDescending(s => s.OpenedAt)
            .ToListAsync(ct);
        var ids = shifts.Select(s => s.Id).ToList();
        // Readings, slips and invoice totals for all listed shifts are loaded in three queries and
        // then grouped per shift in memory.
        var readings = await _db.NozzleShiftReadings.AsNoTracking().Where(r => ids.Contains(r.ShiftSessionId))
            .Select(r => new { r.ShiftSessionId, r.OpeningReading, r.ClosingReading, r.TestLiters, r.SalesInvoiceId }).ToListAsync(ct);
        var slips = await _db.NozzleCreditSales.AsNoTracking().Where(c => ids.Contains(c.ShiftSessionId))
            .Select(c => new { c.ShiftSessionId, c.Amount, c.SalesInvoiceId }).ToListAsync(ct);
        var invoiceIds = readings.Where(r => r.SalesInvoiceId != null).Select(r => r.SalesInvoiceId!.Value)
            .Concat(slips.Where(c => c.SalesInvoiceId != null).Select(c => c.SalesInvoiceId!.Value)).Distinct().ToList();
        var invoices = await _db.SalesInvoices.AsNoTracking().Where(i => invoiceIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NetTotal }).ToDictionaryAsync(i => i.Id, i => i.NetTotal, ct);

        return shifts.Select(s =>
        {
            var rs = readings.Where(r => r.ShiftSessionId == s.Id).ToList();
            var cs = slips.Where(c => c.ShiftSessionId == s.Id).ToList();
            var own = rs.Where(r => r.SalesInvoiceId != null).Select(r => r.SalesInvoiceId!.Value)
                .Concat(cs.Where(c => c.SalesInvoiceId != null).Select(c => c.SalesInvoiceId!.Value)).Distinct().ToList();
            // A closed shift is Unsettled when any reading or slip lacks an invoice; an open shift
            // shows Open whatever its billing.
            var unsettled = rs.Count(r => r.SalesInvoiceId == null) + cs.Count(c => c.SalesInvoiceId == null);
            var isOpen = s.Status == ShiftStatus.Open;
            // Litres add up only closed readings, as closing minus opening minus test litres.
            // Invoice totals count each distinct invoice once, using 0 for an id with no matching
            // row.
            return new PumpShiftDto(
                s.Id, s.OpenedAt, s.ClosedAt, s.User?.FullName ?? string.Empty, isOpen,
                isOpen ? "Open" : unsettled > 0 ? "Unsettled" : "Settled",
                rs.Count, rs.Count(r => r.SalesInvoiceId == null),
                rs.Where(r => r.ClosingReading != null).Sum(r => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters),
                cs.Count, cs.Count(c => c.SalesInvoiceId == null), cs.Sum(c => c.Amount),
                own.Count, own.Sum(id => invoices.GetValueOrDefault(id)));
        }).ToList();
    }

    // =======================================================================
    //  OPERATIONAL DAY AND SHIFT NUMBER
    // =======================================================================
    // The business day and shift number a shift is booked under, kept per shift in the settings
    // as "yyyy-MM-dd|shift no|shifts per day".
    private const string ShiftSlotPrefix = "FuelStation.ShiftSlot.";
    public const string ShiftsPerDaySetting = "FuelStation.ShiftsPerDay";

    /// <summary>
    /// Returns null when the setting is missing or not exactly three parts of date, shift number
    /// and shifts per day.
    /// </summary>
    private async Task<(DateTime Date, int No, int PerDay)?> ShiftSlotAsync(int shiftSessionId, CancellationToken ct)
    {
        var value = await _settingsService.GetValueAsync(ShiftSlotPrefix + shiftSessionId, ct);
        var parts = (value ?? string.Empty).Split('|');
        if (parts.Length == 3
            && DateTime.TryParseExact(parts[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            && int.TryParse(parts[1], out var no) && int.TryParse(parts[2], out var perDay))
            return (date, no, perDay);
        return null;
    }

    /// <summary>
    /// A missing, non-numeric or below-one setting falls back to one shift per day.
    /// </summary>
    private async Task<int> ShiftsPerDayAsync(CancellationToken ct)
        => int.TryParse(await _settingsService.GetValueAsync(ShiftsPerDaySetting, ct), out var n) && n > 0 ? n : 1;

    /// <summary>The slot after the newest one booked: the next shift of that day, or the first of the next day.</summary>
    public async Task<OperationalSlotDto> GetNextOperationalSlotAsync(CancellationToken ct = default)
    {
        var perDay = await ShiftsPerDayAsync(ct);
        // Takes every setting whose key is the prefix plus an integer shift id and keeps values
        // with a valid date and shift number; the stored per-day part is not used here. The
        // non-short-circuit & lets both TryParse calls assign their out variables.
        var slots = (await _settingsService.GetAllAsync(ct))
            .Where(kv => kv.Key.StartsWith(ShiftSlotPrefix, StringComparison.Ordinal) && int.TryParse(kv.Key[ShiftSlotPrefix.Length..], out _))
            .Select(kv => kv.Value?.Split('|'))
            .Where(p => p is { Length: 3 })
            .Select(p => (Ok: DateTime.TryParseExact(p![0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) & int.TryParse(p[1], out var n), Date: d, No: n))
            .Where(x => x.Ok)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.No)
            .ToList();
        // With no booked slot, the first shift of today is offered.
        if (slots.Count == 0)
            return new OperationalSlotDto(DateTime.Today, 1, perDay, DateTime.Today);
        // The newest slot is taken by date and then shift number; with 3 per day, shift 2 gives
        // shift 3 of that day, and shift 3 rolls to shift 1 of the next day. The current per-day
        // setting decides this, not the stored one.
        var last = slots[0];
        return last.No < perDay
            ? new OperationalSlotDto(last.Date, last.No + 1, perDay, DateTime.Today)
            : new OperationalSlotDto(last.Date.AddDays(1), 1, perDay, DateTime.Today);
    }

    public async Task<ShiftOperationalDto?> GetShiftOperationalAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct);
        // Both an unknown shift and a shift with no booked slot return null.
        if (shift is null) return null;
        var slot = await ShiftSlotAsync(shiftSessionId, ct);
        if (slot is null) return null;
        return OperationalOf(shift, slot.Value.Date, slot.Value.No, slot.Value.PerDay);
    }

    public async Task<ShiftOperationalDto> SetShiftOperationalDateAsync(int shiftSessionId, DateTime operationalDate, int shiftNo, int shiftsPerDay, CancellationToken ct = default)
    {
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        // Example: 3 shifts per day allows shift numbers 1 to 3.
        if (shiftsPerDay < 1 || shiftNo < 1 || shiftNo > shiftsPerDay)
            throw new InvalidOperationException("The shift number must be between 1 and the shifts per day.");
        // Written under the shift's own key, replacing any earlier slot; the format keeps only the
        // date part.
        await _settingsService.SetValueAsync(ShiftSlotPrefix + shiftSessionId,
            $"{operationalDate:yyyy-MM-dd}|{shiftNo}|{shiftsPerDay}", ct);
        return OperationalOf(shift, operationalDate.Date, shiftNo, shiftsPerDay);
    }

    // A booked day other than today is back-dated entry: sales are stamped at the shift's
    // part of that day rather than now.
    private static ShiftOperationalDto OperationalOf(ShiftSession shift, DateTime date, int no, int perDay)
    {
        // The shift counts as live only when its booked day is today.
        var isLive = date.Date == DateTime.Today;
        // Example: 3 shifts per day gives 8-hour slots; shift 2 opens at 08:00 and closes at
        // 15:59.
        var length = TimeSpan.FromHours(24.0 / perDay);
        var opening = date.Date + length * (no - 1);
        var closing = opening + length - TimeSpan.FromMinutes(1);
        // A live shift uses its real open time, the current time for sales, and its close time or
        // now. A back-dated shift uses the slot's opening, one minute after it, and the slot's
        // last minute.
        return new ShiftOperationalDto(shift.Id, date.Date, no, perDay, isLive,
            isLive ? shift.OpenedAt : opening,
            isLive ? DateTime.Now : opening.AddMinutes(1),
            isLive ? shift.ClosedAt ?? DateTime.Now : closing);
    }

    // =======================================================================
    //  CREDIT SLIPS
    // =======================================================================
    /// <summary>Records a counter/credit fuel sale against an open shift.</summary>
    public async Task<NozzleCreditSaleDto> RecordNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default)
    {
        // Both positivity checks run before any query.
        if (dto.LitersSold <= 0)
            throw new InvalidOperationException("The litres must be more than zero.");
        if (dto.UnitPrice <= 0)
            throw new InvalidOperationException("The price must be more than zero.");
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {dto.ShiftSessionId} not found.");
        // Slips can be added only to an open shift.
        if (shift.Status != ShiftStatus.Open)
            throw new InvalidOperationException("The shift is closed - open a shift to record credit slips.");
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
            ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");
        // The price goes through EnsureCreditSlipPriceAsync unless a manager approved it.
        if (!dto.PriceApprovedByManager)
            await EnsureCreditSlipPriceAsync(product, dto, ct);
        // Rounded to two decimals with halves away from zero; for example, 0.5 L at 0.01 is 0.005,
        // which becomes 0.01 rather than 0.00.
        var amount = Math.Round(dto.LitersSold * dto.UnitPrice, 2, MidpointRounding.AwayFromZero);
        // The row itself is created by CreateSingleSaleAsync with this amount.
        return await CreateSingleSaleAsync(dto, amount, product, ct);
    }

    public async Task<NozzleCreditSaleDto> UpdateNozzleCreditSaleAsync(UpdateNozzleCreditSaleDto dto, CancellationToken ct = default)
    {
        // Tracked load, so the field changes below are saved.
        var sale = await _db.NozzleCreditSales.FirstOrDefaultAsync(s => s.Id == dto.Id, ct)
            ?? throw new KeyNotFoundException($"Credit slip {dto.Id} not found.");
        // A billed slip stays locked until its shift's settlement is reopened.
        if (sale.SalesInvoiceId != null)
            throw new InvalidOperationException("This slip is already billed - reopen the shift's settlement first.");
        if (dto.LitersSold <= 0 || dto.UnitPrice <= 0)
            throw new InvalidOperationException("The litres and the price must be more than zero.");
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
            ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");
        // The update is recast as a create DTO that keeps the slip's own shift, so the same price
        // check applies.
        var asNew = new CreateNozzleCreditSaleDto(sale.ShiftSessionId, dto.ProductId, dto.CreditVehicleId, dto.LitersSold,
            dto.UnitPrice, dto.UserId, dto.SlipDate, dto.SlipNo, dto.IsEmergencyTransfer, dto.PriceApprovedByManager, dto.LimitApprovedByManager);
        if (!dto.PriceApprovedByManager)
            await EnsureCreditSlipPriceAsync(product, asNew, ct);
        sale.ProductId = dto.ProductId;
        sale.CreditVehicleId = dto.CreditVehicleId;
        sale.LitersSold = dto.LitersSold;
        sale.UnitPrice = dto.UnitPrice;
        // The amount is recomputed with the same rounding used when recording.
        sale.Amount = Math.Round(dto.LitersSold * dto.UnitPrice, 2, MidpointRounding.AwayFromZero);
        // Only the date part of the slip date is kept.
        sale.SlipDate = dto.SlipDate.Date;
        sale.SlipNo = dto.SlipNo;
        sale.IsEmergencyTransfer = dto.IsEmergencyTransfer;
        await _db.SaveChangesAsync(ct);
        // The vehicle is read after the save only to put its plate number in the returned DTO.
        var vehicle = await _db.CreditVehicles.AsNoTracking().FirstAsync(v => v.Id == sale.CreditVehicleId, ct);
        return new NozzleCreditSaleDto(sale.Id, sale.ProductId, product.Name, sale.CreditVehicleId,
            vehicle.PlateNumber, sale.LitersSold, sale.UnitPrice, sale.Amount, sale.EntryTime,
            sale.SlipDate, sale.SlipNo, sale.IsEmergencyTransfer);
    }

    public async Task DeleteNozzleCreditSaleAsync(int id, CancellationToken ct = default)
    {
        var sale = await _db.NozzleCreditSales.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new KeyNotFoundException($"Credit slip {id} not found.");
        if (sale.SalesInvoiceId != null)
            throw new InvalidOperationException("This slip is already billed - reopen the shift's settlement first.");
        // An unbilled slip is removed outright, not flagged.
        _db.NozzleCreditSales.Remove(sale);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<NozzleCreditSaleDto>> SearchNozzleCreditSalesAsync(CreditSlipSearchDto filter, CancellationToken ct = default)
    {
        var q = _db.NozzleCreditSales.AsNoTracking().AsQueryable();
        // Each filter is added only when set; with none set, the newest slips overall are
        // returned.
        if (filter.From is { } from) q = q.Where(s => s.SlipDate >= from.Date);
        // The 'to' day is included in full, up to midnight after it.
        if (filter.To is { } to) { var end = to.Date.AddDays(1); q = q.Where(s => s.SlipDate < end); }
        if (filter.ShiftSessionId is { } shiftId) q = q.Where(s => s.ShiftSessionId == shiftId);
        // Settled true keeps billed slips, and false keeps unbilled ones.
        if (filter.Settled is { } settled) q = q.Where(s => (s.SalesInvoiceId != null) == settled);
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            var text = filter.Text.Trim();
            // The text matches as a substring of the slip number, plate number or customer name.
            q = q.Where(s => (s.SlipNo != null && s.SlipNo.Contains(text)) || s.CreditVehicle!.PlateNumber.Contains(text)
                             || s.CreditVehicle.Customer!.Name.Contains(text));
        }
        // Sorted by newest slip date, with ties broken by highest Id; the limit is 500 when Max is
        // zero or negative.
        return await q.OrderByDescending(s => s.SlipDate).ThenByDescending(s => s.Id)
            .Take(filter.Max > 0 ? filter.Max : 500)
            .Select(s => new NozzleCreditSaleDto(s.Id, s.ProductId, s.Product!.Name, s.CreditVehicleId,
                s.CreditVehicle!.PlateNumber, s.LitersSold, s.UnitPrice, s.Amount, s.EntryTime,
                s.SlipDate, s.SlipNo, s.IsEmergencyTransfer, s.SalesInvoiceId != null, s.CreditVehicle.Customer!.Name,
                s.ShiftSessionId, null, null, s.ShiftSession!.Status == ShiftStatus.Open, s.CreditVehicle.VehicleCode,
                s.SalesmanUserId, null))
            .ToListAsync(ct);
    }

    /// <summary>Adds a fleet vehicle on the spot, for an existing customer or a new one.</summary>
    public async Task<CreditVehicleDto> QuickAddCreditVehicleAsync(QuickCreditVehicleDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.PlateNumber))
            throw new InvalidOperationException("Enter the plate number.");
        int customerId;
        // An existing customer id is used as given, with no lookup here.
        if (dto.CustomerId is { } existing)
            customerId = existing;
        else
        {
            if (string.IsNullOrWhiteSpace(dto.NewCustomerName))
                throw new InvalidOperationException("Choose the customer or enter a new customer's name.");
            // The new code comes from AutoCodes over every customer code with query filters
            // ignored, so rows hidden by filters are counted too.
            var customer = new Customer
            {
                Code = await AutoCodes.NextAsync(_db.Customers.IgnoreQueryFilters().Select(c => c.Code), "C-", 4, ct),
                Name = dto.NewCustomerName.Trim(),
                Phone = string.IsNullOrWhiteSpace(dto.Phone) ? null : dto.Phone.Trim(),
            };
            _db.Customers.Add(customer);
            // Saved at once so the new customer's id is known before the vehicle is created.
            await _db.SaveChangesAsync(ct);
            customerId = customer.Id;
        }
        // The vehicle is created with type "Car" and marked active. Its DTO is then taken from the
        // full vehicle list by the new id.
        var id = await CreateCreditVehicleAsync(new CreateCreditVehicleDto(customerId, dto.PlateNumber.Trim(), "Car", true), ct);
        return (await GetCreditVehiclesAsync(ct)).First(v => v.Id == id);
    }
}

