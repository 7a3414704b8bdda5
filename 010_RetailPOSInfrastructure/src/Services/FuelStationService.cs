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
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly ISalesService _salesService;
    private readonly IPurchaseInvoiceService _purchaseInvoiceService;
    private readonly ISystemSettingsService _settingsService;
    private readonly INumberingService _numberingService;
    private readonly ICustomerService _customerService;
    private readonly IWhatsAppService _whatsAppService;
    private readonly ISmsService _smsService;

    private static readonly Expression<Func<NozzleShiftReading, bool>> StillClaimsItsNozzle;

    public const string FleetOverdueDaysSetting = "FuelStation.FleetOverdueDays";
    public const string NotifyFleetSetting = "FuelStation.NotifyFleetOnFill";
    public const string DipLossAlertSetting = "FuelStation.DipLossAlertPct";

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
            var ownerPhone = await _settingsService.GetValueAsync("General.OwnerAlertPhone", ct);
            // With no owner phone configured, alerts are silently dropped.
            if (string.IsNullOrWhiteSpace(ownerPhone))
                return;

            var message = "QuadeLia Fuel Alert:\n" + string.Join("\n", warnings);

            var whatsAppSettings = await _whatsAppService.GetSettingsAsync(ct);
            // A null settings object counts as disabled, so an unconfigured channel is skipped
            // rather than throwing.
            if (whatsAppSettings?.IsEnabled ?? false)
            {
                var error = await _whatsAppService.SendTextMessageAsync(ownerPhone, message, ct);
                // A null error means WhatsApp accepted the message; only then is SMS skipped. A
                // non-null error falls through to the SMS attempt.
                if (error == null)
                    return;
            }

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
        var format = await _numberingService.GetFormatAsync(entityType, ct);
        // A null format or disabled numbering falls back to the code sent by the client.
        if (format?.IsEnabled ?? false)
            return await _numberingService.GenerateAndConsumeNextNumberAsync(entityType, ct);
        return clientSuppliedCode;
    }

    public async Task<IReadOnlyList<TankDto>> GetTanksAsync(CancellationToken ct = default)
    {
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
            result.Add(new TankDto(
                t.Id, t.Code, t.Name,
                t.WarehouseId, t.Warehouse?.Name ?? string.Empty,
                t.ProductId, t.Product?.Name ?? string.Empty,
                t.CapacityLiters, t.DeadStockLiters, t.SafeStockLiters,
                currentStock, t.IsActive, t.WaterAlertMm));
        }
        return result;
    }

    public async Task<int> CreateTankAsync(CreateTankDto dto, CancellationToken ct = default)
    {
        var code = await ResolveCodeAsync("Tank", dto.Code, ct);
        if (await _db.Tanks.AnyAsync(t => t.Code == code, ct))
            throw new InvalidOperationException($"Tank code \"{code}\" is already in use.");

        // Thresholds are validated after the code is resolved, so a rejected tank may still have
        // consumed an auto-number.
        ValidateTankThresholds(dto.CapacityLiters, dto.DeadStockLiters, dto.SafeStockLiters);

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
            WaterAlertMm = dto.WaterAlertMm > 0 ? dto.WaterAlertMm : null
        };
        _db.Tanks.Add(tank);
        await _db.SaveChangesAsync(ct);
        return tank.Id;
    }

    private static void ValidateTankThresholds(decimal capacityLiters, decimal deadStockLiters, decimal safeStockLiters)
    {
        // Required ordering is 0 ≤ dead ≤ safe ≤ capacity, with capacity above zero; for example
        // capacity 10000, safe 2000, dead 500 passes.
        if (capacityLiters <= 0)
            throw new InvalidOperationException("Tank capacity must be greater than zero.");
        if (deadStockLiters < 0 || safeStockLiters < 0)
            throw new InvalidOperationException("Dead Stock and Safe Stock cannot be negative.");
        if (safeStockLiters > capacityLiters)
            throw new InvalidOperationException("Safe Stock cannot exceed Capacity.");
        if (deadStockLiters > safeStockLiters)
            throw new InvalidOperationException("Dead Stock cannot exceed Safe Stock.");
    }

    public async Task DeleteTankAsync(int id, CancellationToken ct = default)
    {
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

    public async Task<int> CreatePumpAsync(CreatePumpDto dto, CancellationToken ct = default)
    {
        var code = await ResolveCodeAsync("Pump", dto.Code, ct);
        if (await _db.Pumps.AnyAsync(p => p.Code == code, ct))
            throw new InvalidOperationException($"Pump code \"{code}\" is already in use.");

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
        var pump = await _db.Pumps.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Pump {id} not found.");

        // The open-reading check runs only on an active-to-inactive change, so editing an already
        // inactive pump or keeping it active is never blocked.
        if (pump.IsActive && !dto.IsActive)
        {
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
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeletePumpAsync(int id, CancellationToken ct = default)
    {
        var pump = await _db.Pumps.FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new KeyNotFoundException($"Pump {id} not found.");

        // A pump with any nozzle cannot be soft-deleted.
        if (await _db.Nozzles.AnyAsync(n => n.PumpId == id, ct))
            throw new InvalidOperationException("Cannot delete a pump that has nozzles assigned to it — reassign or delete those nozzles first.");

        pump.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<NozzleDto>> GetNozzlesAsync(CancellationToken ct = default)
    {
        var nozzles = await _db.Nozzles.AsNoTracking()
            .Include(n => n.Pump)
            .Include(n => n.Tank).ThenInclude(t => t.Product)
            .OrderBy(n => n.Pump.Code)
            .ThenBy(n => n.NozzleNumber)
            .ToListAsync(ct);

        return nozzles.Select(n => new NozzleDto(
            n.Id, n.PumpId, n.Pump.Name, n.TankId, n.Tank.Name,
            n.Tank.Product != null ? n.Tank.Product.Name : string.Empty,
            n.NozzleNumber, n.Status.ToString(), n.LastMeterReading, n.LastCalibratedAt,
            n.MeterRolloverAt, n.CalibrationIntervalDays, n.StampingCertificateNo, n.StampingValidUntil,
            CalibrationDue(n), n.LastMeterReplacedAt)).ToList();
    }

    private static void ApplyMeterSettings(Nozzle nozzle, CreateNozzleDto dto)
    {
        // A rollover limit must be positive and not below the current reading; for example a
        // reading of 1500 with a limit of 1000 is rejected. A null limit skips this check.
        if (dto.MeterRolloverAt is decimal rollover && (rollover <= 0 || rollover < dto.LastMeterReading))
            throw new InvalidOperationException("The rollover value must be above the meter's current reading (e.g. 999999.99).");
        if (dto.CalibrationIntervalDays < 0)
            throw new InvalidOperationException("The meter test interval can't be negative.");

        nozzle.MeterRolloverAt = dto.MeterRolloverAt;
        // Zero means no scheduled meter test, so it is stored as null rather than 0.
        nozzle.CalibrationIntervalDays = dto.CalibrationIntervalDays > 0 ? dto.CalibrationIntervalDays : null;
        // Blank or whitespace certificate numbers are stored as null; others are trimmed.
        nozzle.StampingCertificateNo = string.IsNullOrWhiteSpace(dto.StampingCertificateNo) ? null : dto.StampingCertificateNo.Trim();
        nozzle.StampingValidUntil = dto.StampingValidUntil;
    }

    public async Task DeleteNozzleAsync(int id, CancellationToken ct = default)
    {
        var nozzle = await _db.Nozzles.FirstOrDefaultAsync(n => n.Id == id, ct)
            ?? throw new KeyNotFoundException($"Nozzle {id} not found.");

        // A nozzle with any recorded shift reading, open or closed, is kept so readings keep their
        // nozzle.
        if (await _db.NozzleShiftReadings.AnyAsync(r => r.NozzleId == id, ct))
            throw new InvalidOperationException("Cannot delete a nozzle that has shift readings recorded against it.");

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
}
