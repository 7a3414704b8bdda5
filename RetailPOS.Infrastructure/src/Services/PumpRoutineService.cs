using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The fuel side's day-to-day conveniences: owner-code approval by WhatsApp, the automatic
/// database backup status, the year-end checklist, the morning opening checklist, and PIN
/// reset overview.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>The owner's WhatsApp number.</summary>
    public const string OwnerPhoneSetting = "FuelStation.OwnerPhone";
    /// <summary>The current owner code's hash and expiry (stored together).</summary>
    public const string OwnerCodeSetting = "FuelStation.OwnerCode";
    public const string SafetyChecklistSetting = "FuelStation.SafetyChecklist";
    public const string LateFeeAccountCode = "4920";
    public const string DiscountAccountCode = "5395";
    public const string CouponAccountCode = "2310";
    public const string ReminderEveryDaysSetting = "FuelStation.ReminderEveryDays";
    private const string ReminderSentPrefix = "FuelStation.ReminderSent.";
    public const string DeviceNoField = "DeviceNo";
    public const string SupplierTermsDaysSetting = "FuelStation.SupplierTermsDays";
    private const string BudgetPrefix = "Budget.ExpenseCategory.";
    public const string ServicesSetting = "FuelStation.Services";
    public const string ComboSetting = "FuelStation.ComboRules";
    public const string LeadDaysSetting = "FuelStation.OrderLeadDays";
    public const string CoverDaysSetting = "FuelStation.OrderCoverDays";
    public const string TankerSizeSetting = "FuelStation.TankerSizeLiters";

    private readonly RetailPosDbContext _db;
    private readonly ISystemSettingsService _settings;
    private readonly IFuelStationService _fuel;
    private readonly IStockService? _stock;
    private readonly IPurchaseOrderService? _orders;
    private readonly ICustomerService? _customers;
    private readonly IWhatsAppService? _whatsApp;
    private readonly IExpenseService? _expenses;
    private readonly ISalesService? _sales;

    /// <summary>
    /// Only the database, settings and fuel services are required. Methods that need an optional
    /// one check it for null first.
    /// </summary>
    public PumpRoutineService(RetailPosDbContext db, ISystemSettingsService settings,
        IFuelStationService fuel, IStockService? stock = null, IPurchaseOrderService? orders = null,
        ICustomerService? customers = null, IWhatsAppService? whatsApp = null,
        IExpenseService? expenses = null, ISalesService? sales = null)
    {
        _db = db;
        _settings = settings;
        _fuel = fuel;
        _stock = stock;
        _orders = orders;
        _customers = customers;
        _whatsApp = whatsApp;
        _expenses = expenses;
        _sales = sales;
    }

    /// <summary>The lines of a pasted or exported file, split on tab, semicolon or comma;
    /// only lines with at least a name and a value are kept.</summary>
    private static IEnumerable<string[]> CsvRows(string csv) =>
        (csv ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(l.Contains('\t') ? '\t' : l.Contains(';') ? ';' : ',')
                .Select(c => c.Trim().Trim('"')).ToArray())
            .Where(c => c.Length >= 2);

    /// <summary>
    /// The invariant culture, without thousands separators, is tried first so "1234.5" reads the
    /// same on any machine. Current culture is the fallback, which reads a decimal comma as one.
    /// </summary>
    private static bool Num(string s, out decimal v) =>
        decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v)
        || decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out v);

#if LEGACY_DUPLICATE // other version (nozzle names, RecordReadingsAsync); PumpRoutineService.ImportsAndDueExpenses.cs reads the controller file on this model
    public async Task<PumpImportResultDto> ImportControllerReadingsAsync(int shiftSessionId, string csv,
        CancellationToken ct = default)
    {
        var rows = CsvRows(csv).ToList();
        if (rows.Count == 0)
            return new PumpImportResultDto(false, "Pick a readings file first.");

        var nozzles = await _db.Nozzles.AsNoTracking()
            .Select(n => new { n.Id, n.Name }).ToListAsync(ct);
        var mapped = new List<(int NozzleId, decimal Value)>();
        var unknown = new List<string>();
        foreach (var c in rows)
        {
            // A line whose second cell is not a number, such as a header line, is skipped without
            // being counted as unknown.
            if (!Num(c[1], out var value)) continue;
            var nozzle = nozzles.FirstOrDefault(n =>
                n.Name.Trim().Equals(c[0], StringComparison.OrdinalIgnoreCase));
            if (nozzle is null) { unknown.Add(c[0]); continue; }
            mapped.Add((nozzle.Id, value));
        }
        if (mapped.Count == 0)
        {
            // At most four unmatched names are shown, so the message stays short.
            var why = unknown.Count > 0
                ? $"The file had {unknown.Count} row(s), but none of the nozzle names matched this station — check them in the Nozzles page ({string.Join(", ", unknown.Take(4))})."
                : "The file had nothing to read in it.";
            return new PumpImportResultDto(false, why);
        }

        var r = await _fuel.RecordReadingsAsync(shiftSessionId, mapped, ct);
        return new PumpImportResultDto(true,
            $"{r.Count} nozzle(s) filled in{(unknown.Count > 0 ? $"; {unknown.Count} row(s) matched no nozzle ({string.Join(", ", unknown.Take(4))})" : "")}.",
            r.Count, unknown.Count);
    }
#endif

#if LEGACY_DUPLICATE // other version (tank CurrentLitres, stock AdjustAsync); PumpRoutineService.ImportsAndDueExpenses.cs records the gauge levels as dips
    public async Task<PumpImportResultDto> ImportTankGaugeAsync(string csv, int userId,
        CancellationToken ct = default)
    {
        // The gauge import needs stock. Without it nothing is read.
        if (_stock is null)
            return new PumpImportResultDto(false, "Stock isn't available.");
        var rows = CsvRows(csv).ToList();
        if (rows.Count == 0)
            return new PumpImportResultDto(false, "Pick a gauge file first.");

        var tanks = await _db.FuelTanks.AsNoTracking().Include(t => t.Product)
            .Select(t => new { t.Id, t.Name, ProductName = t.Product!.Name }).ToListAsync(ct);
        var skipped = 0;
        await _db.RunInTransactionAsync(
            async cancellationToken =>
            {
                foreach (var c in rows)
                {
                    // Both an unreadable level and an unmatched name count as skipped, and the
                    // tank is left untouched.
                    if (!Num(c[1], out var litres)) { skipped++; continue; }
                    // A line may name either the tank or its product. The first tank that matches
                    // wins.
                    var tank = tanks.FirstOrDefault(t =>
                        t.Name.Trim().Equals(c[0], StringComparison.OrdinalIgnoreCase)
                        || t.ProductName.Trim().Equals(c[0], StringComparison.OrdinalIgnoreCase));
                    if (tank is null) { skipped++; continue; }
                    // Read the tank fresh inside the transaction rather than from the list above,
                    // because an earlier line of the same file may already have moved this tank.
                    // For example, if the gauge reads 5000 and the tank holds 5200, the adjustment
                    // is -200.
                    var diff = litres - (await _db.FuelTanks.FirstAsync(t => t.Id == tank.Id, cancellationToken)).CurrentLitres;
                    // An unchanged level writes no stock adjustment.
                    if (diff == 0) continue;
                    await _stock.AdjustAsync(tank.ProductName, diff, userId,
                        $"tank gauge {c[0]} read {litres.ToString(CultureInfo.InvariantCulture)}", ct: cancellationToken);
                }
                return 0;
            }, ct);
        return new PumpImportResultDto(true,
            $"Tank levels recorded{(skipped > 0 ? $"; {skipped} line(s) were not recognised and were left as they were" : "")}.",
            0, skipped);
    }
#endif

    public async Task<bool> SendOwnerCodeAsync(string action, CancellationToken ct = default)
    {
        var phone = await _settings.GetValueAsync(OwnerPhoneSetting, ct);
        if (string.IsNullOrWhiteSpace(phone))
            throw new InvalidOperationException("Set the owner's phone number first.");
        // The owner's phone is checked first, so that message takes priority.
        if (_whatsApp is null)
            throw new InvalidOperationException("WhatsApp is not set up.");
        // The lower bound of 100000 keeps the code at six digits.
        var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString(CultureInfo.InvariantCulture);
        // The hash and a local expiry 15 minutes ahead (round-trip "o" format) share one setting.
        // A new send therefore replaces any earlier code, even if this message then fails.
        await _settings.SetValueAsync(OwnerCodeSetting,
            BCrypt.Net.BCrypt.HashPassword(code) + "|" + DateTime.Now.AddMinutes(15).ToString("o", CultureInfo.InvariantCulture), ct);
        var shop = await _settings.GetValueAsync("General.ShopName", ct) ?? "";
        var ok = await _whatsApp.SendTextMessageAsync(phone,
            $"{shop}: approval code {code} for \"{action}\". Valid 15 minutes. Do not share it if you did not ask for it.", ct);
        // Only a null send result counts as not sent.
        return ok != null;
    }

    public async Task<BackupStatusDto> GetBackupStatusAsync(CancellationToken ct = default)
    {
        // A missing or unreadable setting counts as switched off.
        var on = bool.TryParse(await _settings.GetValueAsync("Backup.Auto.Enabled", ct), out var enabled) && enabled;
        var ok = ParseLocalTime(await _settings.GetValueAsync("Backup.Auto.LastSuccessUtc", ct));
        var bad = ParseLocalTime(await _settings.GetValueAsync("Backup.Auto.LastFailureUtc", ct));
        // Attention is flagged when backups are off, have never succeeded, last succeeded more
        // than a day ago, or failed after the last success. For example, a success at 08:00
        // yesterday is stale by 10:00 today.
        return new BackupStatusDto(on, ok, bad,
            await _settings.GetValueAsync("Backup.Auto.LastError", ct),
            await _settings.GetValueAsync("Backup.Auto.LastFile", ct),
            !on || ok == null || ok < DateTime.Now.AddDays(-1) || (bad != null && bad > ok));
    }

#if LEGACY_DUPLICATE // other version (keyed items, no counts); PumpRoutineService.YearEndChecklist.cs counts what is outstanding
    /// <summary>
    /// Every item starts as not done, and the year appears only in the wage-file label.
    /// </summary>
    public async Task<IReadOnlyList<YearEndItemDto>> GetYearEndChecklistAsync(int year, CancellationToken ct = default)
    {
        // A calendar year here is the shop's year (our locale is a calendar year). The pump
        // story's part is the meter-reading prints; the rest of the checklist (assets,
        // documents, the retained WPS file, ...) is shared with the retail story — the shell's
        // year-end screen shows both lists.
        return new[]
        {
            new YearEndItemDto("NozzleReadingReports", "The meter and cash reports",
                false, "Not printed this year"),
            new YearEndItemDto("AssetRegister", "The list of things the station owns (assets register)",
                false, "No fixed-asset register has been set up"),
            new YearEndItemDto("DocumentArchive", "Scanned papers - contracts, insurance, licences",
                false, "No documents have been attached this year"),
            new YearEndItemDto("WpsReferenceFile", $"The wage-file reference kept for this year ({year})",
                false, "Not recorded as handled"),
            new YearEndItemDto("BackupToStick", "A copy of this year's numbers on a stick (or cloud folder)",
                false, "No backup saved this year")
        };
    }
#endif

    public async Task SaveCloseExtrasAsync(int shiftSessionId, string? cashCountDetail,
        decimal? cashLeftInDrawer, CancellationToken ct = default)
    {
        // The till cannot hold a negative amount, and you cannot leave more behind than you
        // counted when you closed — the two checks against what the owner typed in fresh.
        if (cashLeftInDrawer is < 0)
            throw new InvalidOperationException("The cash left in the drawer can't be negative.");
        var s = await _db.ShiftSessions.FirstOrDefaultAsync(x => x.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        // A null ClosingCashCounted makes this comparison false, so there is no upper limit then.
        // A null cashLeftInDrawer passes both checks and clears the value.
        if (cashLeftInDrawer > s.ClosingCashCounted)
            throw new InvalidOperationException("More cash can't be left in the drawer than was counted.");
        // A blank detail is stored as null instead of an empty string.
        s.CashCountDetail = string.IsNullOrWhiteSpace(cashCountDetail) ? null : cashCountDetail.Trim();
        s.CashLeftInDrawer = cashLeftInDrawer;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SaveOpenChecklistAsync(int shiftSessionId, string? checklist, CancellationToken ct = default)
    {
        var s = await _db.ShiftSessions.FirstOrDefaultAsync(x => x.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        // A blank checklist is stored as null.
        s.OpenChecklist = string.IsNullOrWhiteSpace(checklist) ? null : checklist.Trim();
        await _db.SaveChangesAsync(ct);
    }

    public Task<string?> GetOpenChecklistAsync(int shiftSessionId, CancellationToken ct = default) =>
        _db.ShiftSessions.AsNoTracking().Where(s => s.Id == shiftSessionId)
            .Select(s => s.OpenChecklist).FirstOrDefaultAsync(ct);

    public async Task<decimal?> GetLastCashLeftInDrawerAsync(int terminalId, CancellationToken ct = default)
    {
        // A null comes back both when the terminal has no closed shift and when the latest closed
        // shift kept no drawer amount.
        return await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Closed)
            .OrderByDescending(s => s.ClosedAt).Select(s => s.CashLeftInDrawer)
            .FirstOrDefaultAsync(ct);
    }

    // ---- Mid-shift hand-over (one attendant finishing while the next continues) ------

    public async Task<IReadOnlyList<HandoverMeterDto>> GetHandoverMetersAsync(int shiftSessionId,
        CancellationToken ct = default)
    {
        var readings = await ShiftReadingsAsync(shiftSessionId, ct);
        var last = await LastHandoverMetersAsync(shiftSessionId, ct);
        return readings.GroupBy(r => r.NozzleId)
            .Select(g =>
            {
                // The earliest reading by Id supplies the name, product, price and opening meter
                // for the nozzle.
                var r = g.OrderBy(x => x.Id).First();
                return new HandoverMeterDto(g.Key, r.Name, r.Product,
                    last.TryGetValue(g.Key, out var m) ? m : r.OpeningReading, r.UnitPrice);
            })
            .OrderBy(m => m.NozzleName).ToList();
    }

    public async Task<int> RecordHandoverAsync(CreateHandoverDto dto, CancellationToken ct = default)
    {
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {dto.ShiftSessionId} not found.");
        // Checked before the time and meters, so a closed shift never gets a new stretch.
        if (shift.Status != ShiftStatus.Open)
            throw new InvalidOperationException("A hand-over is only for a shift that is still open.");
        if (dto.FromUserId == dto.ToUserId)
            throw new InvalidOperationException("Pick the attendant who takes over.");
        if (dto.CashHandedOver < 0)
            throw new InvalidOperationException("The cash handed over can't be negative.");
        // The when cannot be before the shift started (or before the last hand-over) and
        // not ahead of any closing time already keyed - the same guard a line or a count
        // already has in service.
        var at = await FuelStationService.CheckEntryTimeAsync(_db, dto.HandedAt, shift.OpenedAt, ct);

        // Only a strictly later hand-over blocks this one, so one at the very same instant is
        // still accepted.
        if (await _db.ShiftHandovers.AnyAsync(h => h.ShiftSessionId == shift.Id && h.HandedAt > at, ct))
            throw new InvalidOperationException("A later hand-over is already saved on this shift - delete it first.");
        // Every nozzle's meter, and only from 
        // where that stretch started - the stretches must meet end to join.
        var current = (await GetHandoverMetersAsync(shift.Id, ct)).ToDictionary(m => m.NozzleId);
        foreach (var (nozzleId, meter) in dto.Meters)
        {
            if (!current.TryGetValue(nozzleId, out var m))
                throw new InvalidOperationException("That nozzle is not on this shift.");
            // A meter equal to the start is allowed and means that nozzle sold nothing in this
            // stretch.
            if (meter < m.StartMeter)
                throw new InvalidOperationException(
                    $"{m.NozzleName}: the meter ({meter:N2}) can't be below where this stretch started ({m.StartMeter:N2}).");
        }
        // Nozzles not on the shift were already rejected above, so this only catches ones left
        // out.
        var missing = current.Keys.Except(dto.Meters.Keys).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"Enter the meter of every nozzle - {current[missing[0]].NozzleName} is missing.");

        var handover = new ShiftHandover
        {
            ShiftSessionId = shift.Id, HandedAt = at,
            FromUserId = dto.FromUserId, ToUserId = dto.ToUserId,
            CashHandedOver = dto.CashHandedOver,
            MetersText = string.Join(";", dto.Meters.Select(m =>
                m.Key.ToString(CultureInfo.InvariantCulture) + "=" + m.Value.ToString(CultureInfo.InvariantCulture))),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim()
        };
        _db.ShiftHandovers.Add(handover);
        await _db.SaveChangesAsync(ct);
        return handover.Id;
    }

    public async Task DeleteHandoverAsync(int id, CancellationToken ct = default)
    {
        // Only the last one on a still-open shift may be taken out - used right after a mistake.
        var h = await _db.ShiftHandovers.Include(x => x.ShiftSession)
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new KeyNotFoundException($"Hand-over {id} not found.");
        // On a closed shift the stretches are final.
        if (h.ShiftSession!.Status != ShiftStatus.Open)
            throw new InvalidOperationException("That shift is already closed - the hand-over can't be removed now.");
        // Only the hand-over with the latest HandedAt can go. If two share that instant, either
        // may be removed.
        if (await _db.ShiftHandovers.AnyAsync(x => x.ShiftSessionId == h.ShiftSessionId && x.Id != id && x.HandedAt > h.HandedAt, ct))
            throw new InvalidOperationException("Only the most recent hand-over can be removed.");
        _db.ShiftHandovers.Remove(h);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<HandoverSegmentDto>> GetHandoverSegmentsAsync(int shiftSessionId,
        CancellationToken ct = default)
    {
        // The stretches of a multi-attendant shift: a hand-over ends one attendant's stretch and
        // starts the next at the same instant. Cash does not split - it sits with whoever counted
        // it, so only the fuel of each stretch is summed. A shift with no hand-over (the ordinary
        // case) gives one stretch, by whoever opened it, spanning the whole shift.
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        var readings = await ShiftReadingsAsync(shiftSessionId, ct);
        var byNozzle = readings.GroupBy(r => r.NozzleId)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Id).ToList());
        var nozzleCount = byNozzle.Count;
        var handovers = await _db.ShiftHandovers.AsNoTracking().Where(h => h.ShiftSessionId == shiftSessionId)
            .OrderBy(h => h.HandedAt).Select(h => new { h.Id, h.HandedAt, h.FromUserId, h.ToUserId, h.MetersText, h.CashHandedOver, h.Notes }).ToListAsync(ct);

        // The cut-off instants in between: the hand-over times, then the shift's end when it has
        // closed (or now, while it is still going, for the live picture).
        var bounds = handovers.Select(h => h.HandedAt).ToList();
        // There is always one more bound than there are hand-overs, so bounds[i] ends stretch i
        // and bounds.Last() ends the final one.
        bounds.Add(shift.ClosedAt ?? DateTime.Now);

        (decimal Liters, decimal Amount) Fuel(Dictionary<int, decimal> from, Dictionary<int, decimal> to)
        {
            decimal liters = 0, amount = 0;
            foreach (var (nozzleId, rows) in byNozzle)
            {
                // A nozzle missing from either side, or whose meter went backwards (for example
                // across a rollover), adds nothing to this stretch rather than a negative amount.
                if (!from.TryGetValue(nozzleId, out var start) || !to.TryGetValue(nozzleId, out var end) || end < start)
                    continue;
                liters += end - start;
                // Every stretch is priced at the nozzle's first reading's price. For example, 1000
                // to 1120 at 2.50 gives 120 L and 300.
                amount += (end - start) * rows[0].UnitPrice;
            }
            return (liters, amount);
        }

        var prev = shift.OpenedAt;
        // The first stretch starts from each nozzle's first opening reading on the shift.
        var meters = byNozzle.ToDictionary(p => p.Key, p => p.Value[0].OpeningReading);
        // The opener is added so the single-stretch case still has a name.
        var userIds = new HashSet<int>(handovers.Select(h => h.FromUserId).Concat(handovers.Select(h => h.ToUserId)));
        userIds.Add(shift.UserId);
        var names = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var segments = new List<HandoverSegmentDto>();
        decimal doneLiters = 0, doneAmount = 0;
        for (var i = 0; i < handovers.Count; i++)
        {
            var h = handovers[i];
            var handed = ParseMeters(h.MetersText);
            var (liters, amount) = Fuel(meters, handed);
            // Each stretch is credited to the attendant handing over at its end.
            segments.Add(new HandoverSegmentDto(h.Id, names.TryGetValue(h.FromUserId, out var f) ? f : "", prev, bounds[i],
                liters, amount, h.CashHandedOver, h.Notes));
            doneLiters += liters;
            doneAmount += amount;
            meters = handed;
            prev = bounds[i];
        }
        // The last stretch is what the closed shift sold beyond the earlier stretches.
        var last = shift.ClosedAt == null
            ? (Liters: 0m, Amount: 0m)
            : (Liters: readings.Sum(r => (r.Closing ?? r.OpeningReading) - r.OpeningReading) - doneLiters,
                Amount: readings.Sum(r => ((r.Closing ?? r.OpeningReading) - r.OpeningReading) * r.UnitPrice) - doneAmount);
        // The last stretch belongs to whoever took the last hand-over, or to the opener when there
        // was none.
        segments.Add(new HandoverSegmentDto(null,
            handovers.Count == 0
                ? (names.TryGetValue(shift.UserId, out var o) ? o : "")
                : (names.TryGetValue(handovers.Last().ToUserId, out var t) ? t : ""),
            prev, bounds.Last(), last.Liters, last.Amount, null, null));
        return segments;
    }

    private async Task<List<ShiftReadingRow>> ShiftReadingsAsync(int shiftSessionId, CancellationToken ct) =>
        await (
            from r in _db.NozzleShiftReadings.AsNoTracking()
            where r.ShiftSessionId == shiftSessionId
            join n in _db.Nozzles.AsNoTracking() on r.NozzleId equals n.Id
            join t in _db.Tanks.AsNoTracking() on n.TankId equals t.Id
            join p in _db.Products.AsNoTracking() on t.ProductId equals p.Id
            select new ShiftReadingRow(r.Id, r.NozzleId, n.NozzleNumber, p.Name,
                r.OpeningReading, r.ClosingReading, r.UnitPriceAtReading))
            .ToListAsync(ct);

    /// <summary>Last recorded hand-over of the shift: each nozzle's meter at that moment
    /// (the starts recorded on this shift are the shift's first readings).</summary>
    private async Task<Dictionary<int, decimal>> LastHandoverMetersAsync(int shiftSessionId, CancellationToken ct)
    {
        var text = await _db.ShiftHandovers.AsNoTracking()
            .Where(h => h.ShiftSessionId == shiftSessionId)
            .OrderByDescending(h => h.HandedAt).Select(h => h.MetersText).FirstOrDefaultAsync(ct);
        return text == null ? new() : ParseMeters(text);
    }

    /// <summary>
    /// Pairs whose key is not an integer are dropped. A meter that is not a decimal makes
    /// decimal.Parse throw, and a repeated nozzle id makes ToDictionary throw.
    /// </summary>
    private static Dictionary<int, decimal> ParseMeters(string text) =>
        text.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('='))
            .Where(p => p.Length == 2 && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .ToDictionary(p => int.Parse(p[0], CultureInfo.InvariantCulture),
                p => decimal.Parse(p[1], CultureInfo.InvariantCulture));

    public async Task<decimal> GetUsualLitersForReadingAsync(int readingId, CancellationToken ct = default)
    {
        var i = await _db.NozzleShiftReadings.AsNoTracking().Where(r => r.Id == readingId)
            .Select(r => new { r.NozzleId, r.ShiftSessionId, r.RecordedAt }).FirstOrDefaultAsync(ct);
        // An unknown reading gives 0 rather than an error.
        if (i == null) return 0;
        return await _fuel.GetUsualLitersAsync(i.NozzleId, i.ShiftSessionId, i.RecordedAt, ct: ct);
    }

    public async Task SetMeterRolloverAsync(int nozzleId, decimal rolloverAt, CancellationToken ct = default)
    {
        // Zero or a negative value is refused, so a stored rollover is always positive.
        if (rolloverAt <= 0) throw new InvalidOperationException("The rollover value must be more than zero.");
        var n = await _db.Nozzles.FirstOrDefaultAsync(x => x.Id == nozzleId, ct)
            ?? throw new KeyNotFoundException($"Nozzle {nozzleId} not found.");
        n.MeterRolloverAt = rolloverAt;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetReadingPhotoAsync(int readingId, string? photoPath, CancellationToken ct = default)
    {
        var r = await _db.NozzleShiftReadings.FirstOrDefaultAsync(x => x.Id == readingId, ct)
            ?? throw new KeyNotFoundException($"Reading {readingId} not found.");
        // A blank path clears the photo. Any other path is kept as given, not trimmed.
        r.PhotoPath = string.IsNullOrWhiteSpace(photoPath) ? null : photoPath;
        await _db.SaveChangesAsync(ct);
    }

    public Task<string?> GetReadingPhotoAsync(int readingId, CancellationToken ct = default) =>
        _db.NozzleShiftReadings.AsNoTracking().Where(r => r.Id == readingId)
            .Select(r => r.PhotoPath).FirstOrDefaultAsync(ct);

#if LEGACY_DUPLICATE // other version (SalesPinHash/PinHash, UserRole); PumpRoutineService.PinsPricesAndSupplierDues.cs reads QuickPinHash
    public async Task<IReadOnlyList<UserPinStatusDto>> GetUserPinsAsync(CancellationToken ct = default)
    {
        // Inactive users and admins are left out of the list.
        var users = await _db.Users.AsNoTracking().Where(u => u.IsActive && u.Role != RetailPOS.Domain.Enums.UserRole.Admin)
            .OrderBy(u => u.FullName).ToListAsync(ct);
        return users.Select(u => new UserPinStatusDto(u.Id, u.FullName, u.Username,
            u.SalesPinHash != null, u.SalesPinHash == null ? u.PinHash : null)).ToList();
    }
#endif
}
