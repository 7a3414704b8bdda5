using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// "Day Sheet" — record a shift after the fact, from the paper sheet the nozzle man left at the pump.
///
/// A shift's numbers come out of the sales that belong to it, never typed separately - so the shift
/// report, the dip check and the money all reconcile. The shift runs on a back-office terminal of its
/// own; if a step fails, the partial shift is closed so it can be corrected.
public class DaySheetService : IDaySheetService
{
    /// <summary>
    /// The back-office terminal is found by this id. Changing it makes a new terminal, and the
    /// open-shift check then no longer sees shifts on the old one.
    /// </summary>
    public const string TerminalMachineId = "DAY-SHEET";

    private readonly RetailPosDbContext _db;
    private readonly IFuelStationService _fuel;
    private readonly IPumpOperationsService _ops;
    private readonly ICashVoucherService _vouchers;
    private readonly IShiftService _shifts;

    public DaySheetService(RetailPosDbContext db, IFuelStationService fuel, IPumpOperationsService ops, ICashVoucherService vouchers, IShiftService shifts)
    {
        _db = db;
        _fuel = fuel;
        _ops = ops;
        _vouchers = vouchers;
        _shifts = shifts;
    }

    /// The sheet's pre-filled page: one row per active nozzle, the meter as the start of the window
    /// ("midnight" - the newest meter recorded before it) and the pump's price at that moment, so the
    /// man typing writes two numbers, not twenty.
    public async Task<DaySheetTemplateDto> GetTemplateAsync(DateTime openedAt, DateTime closedAt, CancellationToken ct = default)
    {
        var nozzles = await _db.Nozzles.AsNoTracking()
            .Include(n => n.Pump).Include(n => n.Tank).ThenInclude(t => t.Product)
            .Where(n => n.Status == NozzleStatus.Active)
            .OrderBy(n => n.Pump.Code).ThenBy(n => n.NozzleNumber)
            .ToListAsync(ct);

        var rows = new List<DaySheetNozzleDto>();
        foreach (var n in nozzles)
        {
            // The newest closing meter from a shift opened before the window, with ties going to
            // the highest Id. With none, the nozzle's current meter is used.
            var midnight = await _db.NozzleShiftReadings.AsNoTracking()
                .Where(r => r.NozzleId == n.Id && r.ShiftSession.OpenedAt < openedAt && r.ClosingReading != null)
                .OrderByDescending(r => r.ShiftSession.OpenedAt).ThenByDescending(r => r.Id)
                .Select(r => r.ClosingReading)
                .FirstOrDefaultAsync(ct);
            // A nozzle without a tank gets product 0. Its price then comes out 0 unless a price or
            // product has that id.
            var productId = n.Tank?.ProductId ?? 0;
            rows.Add(new DaySheetNozzleDto(n.Id, n.Pump?.Name ?? "", n.NozzleNumber, productId, n.Tank?.Product?.Name ?? "",
                midnight ?? n.LastMeterReading, await PriceAtAsync(productId, openedAt, ct)));
        }
        return new DaySheetTemplateDto(rows, await OverlapsAsync(openedAt, closedAt, ct));
    }

    /// Shifts whose hours the window reaches into. The same set the save refuses - the page shows it
    /// before anything is typed, so the man sees why instead of a red message after entering it all.
    private async Task<IReadOnlyList<DaySheetShiftOverlapDto>> OverlapsAsync(DateTime openedAt, DateTime closedAt, CancellationToken ct)
    {
        var now = DateTime.Now;
        return await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt < closedAt && (s.ClosedAt ?? now) > openedAt
                        && _db.NozzleShiftReadings.Any(r => r.ShiftSessionId == s.Id))
            .OrderBy(s => s.OpenedAt)
            .Select(s => new DaySheetShiftOverlapDto(s.Id, s.OpenedAt, s.ClosedAt, s.User != null ? s.User.FullName : ""))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The latest price effective at or before "at", with ties going to the highest Id. Failing
    /// that it is the product's SalePrice, and 0 if the product isn't found.
    /// </summary>
    private async Task<decimal> PriceAtAsync(int productId, DateTime at, CancellationToken ct) =>
        await _db.FuelPrices.AsNoTracking()
            .Where(p => p.ProductId == productId && p.EffectiveFrom <= at)
            .OrderByDescending(p => p.EffectiveFrom).ThenByDescending(p => p.Id)
            .Select(p => (decimal?)p.PricePerLiter).FirstOrDefaultAsync(ct)
        ?? await _db.Products.AsNoTracking().Where(p => p.Id == productId).Select(p => p.SalePrice).FirstOrDefaultAsync(ct);

    /// Records the whole day and closes the shift. Every forecourt write goes through the service that
    /// already makes it - this method only strings them together and says "these hours were that shift's".
    public async Task<DaySheetResultDto> SaveAsync(DaySheetDto sheet, CancellationToken ct = default)
    {
        Validate(sheet);
        await PumpDayLock.EnsureOpenAsync(_db, sheet.OpenedAt, ct);
        if (!await _db.Users.AsNoTracking().AnyAsync(u => u.Id == sheet.AttendantUserId, ct))
            throw new InvalidOperationException("Choose who worked this shift.");
        // A shift that already has nozzle readings inside the window would count them twice (its own
        // report and this sheet), so the day is refused; correcting a shift stays on its own screen.
        await _db.EnsurePeriodOpenAsync(sheet.OpenedAt, ct);
        // Both ends are checked, since the window can cross a period boundary.
        await _db.EnsurePeriodOpenAsync(sheet.ClosedAt, ct);
        // Only shifts that have nozzle readings count as overlapping. A shift still open is
        // treated as running until now, so a window of 06:00-14:00 is refused by a shift opened at
        // 13:00 that hasn't closed.
        if (await OverlapsAsync(sheet.OpenedAt, sheet.ClosedAt, ct) is [var overlap, ..])
            throw new InvalidOperationException(
                $"Shift #{overlap.ShiftSessionId} ({overlap.OpenedAt:g}) already has nozzle readings for these hours - " +
                $"entering this sheet would count them twice. Change it on Shift Corrections instead.");

        var terminal = await BackOfficeTerminalAsync(ct);
        // Only one open shift may sit on the back-office terminal. One still open means an earlier
        // save never reached its close.
        if (await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.TerminalId == terminal.Id && s.Status == ShiftStatus.Open, ct) is { } stuck)
        {
            await _db.ShiftSessions.Where(s => s.Id == stuck.Id && s.Status == ShiftStatus.Open)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, ShiftStatus.Closed)
                    .SetProperty(x => x.ClosedAt, stuck.ClosedAt ?? DateTime.Now), ct);
            throw new InvalidOperationException(
                $"Day sheet shift #{stuck.Id} was not finished. Correct it on Shift Corrections (it is now closed so it can be).");
        }

        var shift = new ShiftSession
        {
            TerminalId = terminal.Id,
            UserId = sheet.AttendantUserId,
            OpeningCash = sheet.OpeningCash,
            OpenedAt = sheet.OpenedAt,
            Status = ShiftStatus.Open
        };
        _db.ShiftSessions.Add(shift);
        // Saved at once so shift.Id exists for the readings and for every service call below.
        await _db.SaveChangesAsync(ct);

        var warnings = new List<string>();
        // Own-use entries are stamped 2 minutes before the close, inside the shift.
        var entryAt = sheet.ClosedAt.AddMinutes(-2);
        try
        {
            foreach (var r in sheet.Readings)
            {
                // FirstAsync throws for an unknown nozzle id. The catch below then closes the
                // partial shift.
                var productId = await _db.Nozzles.AsNoTracking().Where(n => n.Id == r.NozzleId).Select(n => n.Tank.ProductId).FirstAsync(ct);
                var reading = new NozzleShiftReading
                {
                    ShiftSessionId = shift.Id,
                    NozzleId = r.NozzleId,
                    OpeningReading = r.OpeningReading,
                    ClosingReading = r.ClosingReading,
                    TestLiters = r.TestLiters,
                    UnitPriceAtReading = r.Rate is > 0 ? r.Rate.Value : await PriceAtAsync(productId, sheet.OpenedAt, ct)
                };
                _db.NozzleShiftReadings.Add(reading);
            }
            await _db.SaveChangesAsync(ct);

            foreach (var s in sheet.Slips)
                await _fuel.RecordNozzleCreditSaleAsync(new CreateNozzleCreditSaleDto(
                    shift.Id, s.ProductId, s.CreditVehicleId, s.Liters, s.Rate, sheet.AttendantUserId,
                    sheet.OpenedAt.Date, s.SlipNo), ct);

            foreach (var u in sheet.OwnUses)
                await _ops.RecordOwnUseAsync(new CreateOwnUseDto(
                    shift.Id, u.ProductId, u.Liters, u.IssuedTo, sheet.AttendantUserId, null, At: entryAt), ct);

            // Dips sit one minute before the close, own use two and vouchers three, so all fall
            // inside the shift. A window of three minutes or less puts some of them at or before
            // the open.
            foreach (var d in sheet.Dips)
                await _fuel.RecordTankDipAsync(new CreateTankDipReadingDto(
                    d.TankId, sheet.ClosedAt.AddMinutes(-1), d.Liters, null, sheet.AttendantUserId,
                    $"[Shift #{shift.Id} - Closing] day sheet", d.DipMm), ct);

            foreach (var v in sheet.Vouchers)
                await _vouchers.RecordAsync(new VoucherInputDto(
                    v.Direction, v.Kind, v.PartyId, v.Amount, v.PaymentMode, v.MoneyAccountId,
                    sheet.ClosedAt.AddMinutes(-3), null, string.IsNullOrWhiteSpace(v.Notes) ? "Day sheet" : v.Notes,
                    terminal.Id), ct);

            // A window with nothing sold skips the settle, and card / bank takings typed without a sale
            // are left out. Say so rather than failing on "nothing to bill".
            decimal liters = 0, amount = 0;
            // The settle runs only if a nozzle sold something net of tests, or if there is a
            // credit slip. For example, opening 1000, closing 1050 and test 5 gives 45 > 0.
            if (sheet.Readings.Any(r => r.ClosingReading - r.OpeningReading - r.TestLiters > 0) || sheet.Slips.Count > 0)
            {
                var result = await _fuel.SettleFuelShiftAsync(shift.Id, sheet.AttendantUserId, "Cash", ct,
                    sheet.CardTakings.Where(p => p.Amount > 0).ToList());
                // The invoice date follows the shift's close, not the day the sheet was typed.
                await FuelStationService.RedateSalesAsync(_db,
                    result.Groups.Select(g => g.SalesInvoiceId).ToList(), sheet.ClosedAt.AddMinutes(-1), ct);
                liters = result.TotalLitersSold;
                amount = result.TotalSaleAmount;
                warnings.AddRange(result.LowStockWarnings);
            }
            else if (sheet.CardTakings.Any(p => p.Amount > 0))
                warnings.Add("Card / bank takings were left out: nothing was sold on this sheet.");

            return await CloseAsync(shift.Id, sheet, liters, amount, warnings, ct);
        }
        catch (Exception ex)
        {
            // Close the partial shift so it can be corrected and the open-shift check above doesn't
            // block the next day sheet.
            _db.ChangeTracker.Clear();
            // ExecuteUpdateAsync writes straight to the database, past the cleared tracker. The
            // Status == Open filter leaves a shift alone if CloseAsync already closed it before
            // the failure.
            await _db.ShiftSessions.Where(s => s.Id == shift.Id && s.Status == ShiftStatus.Open)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, ShiftStatus.Closed)
                    .SetProperty(x => x.ClosedAt, sheet.ClosedAt));
            throw new InvalidOperationException(
                $"The day sheet stopped: {(ex is InvalidOperationException or KeyNotFoundException ? ex.Message : ex.GetBaseException().Message)} " +
                $"What was entered so far is in shift #{shift.Id} - finish or correct it on Fuel & Forecourt > Shift Corrections.", ex);
        }
    }

    private async Task<Terminal> BackOfficeTerminalAsync(CancellationToken ct)
    {
        if (await _db.Terminals.FirstOrDefaultAsync(t => t.MachineId == TerminalMachineId, ct) is { } existing) return existing;
        var terminal = new Terminal { Name = "Day sheet (back office)", MachineId = TerminalMachineId };
        _db.Terminals.Add(terminal);
        await _db.SaveChangesAsync(ct);
        return terminal;
    }

    /// Declared meters move forward only, and the nozzle's "current" meter follows only if no later
    /// shift has a reading on that nozzle.
    private async Task<DaySheetResultDto> CloseAsync(int shiftId, DaySheetDto sheet, decimal liters, decimal amount, List<string> warnings, CancellationToken ct)
    {
        // The settle left bills and readings in the tracker: re-read so the shift below closes on
        // committed rows only, and this save starts from a clean one.
        _db.ChangeTracker.Clear();
        var shift = await _db.ShiftSessions.FirstAsync(s => s.Id == shiftId, ct);
        shift.ClosedAt = sheet.ClosedAt;
        // The close time is committed before the summary is taken, so a summary that reads the
        // stored shift sees its end.
        await _db.SaveChangesAsync(ct);
        var expected = (await _shifts.GetShiftSummaryAsync(shiftId, ct)).ExpectedClosingCash;
        shift.ClosingCashExpected = expected;
        // With no count typed, counted equals expected. The difference returned below is then
        // null, not zero.
        shift.ClosingCashCounted = sheet.CashCounted ?? expected;
        shift.Status = ShiftStatus.Closed;

        // A meter is only ever raised, and only from readings not yet billed. Any reading on a
        // shift opened after this sheet's start blocks the update. This shift opened exactly at
        // sheet.OpenedAt, so the strict ">" keeps its own readings from blocking it.
        foreach (var r in (await _db.NozzleShiftReadings.Include(r => r.Nozzle)
                     .Where(r => r.ShiftSessionId == shiftId && r.SalesInvoiceId == null && r.ClosingReading != null
                                 && !_db.NozzleShiftReadings.Any(o => o.NozzleId == r.NozzleId && o.ShiftSession.OpenedAt > sheet.OpenedAt))
                     .ToListAsync(ct))
                     .Where(r => r.Nozzle != null && r.ClosingReading > r.Nozzle.LastMeterReading))
            r.Nozzle.LastMeterReading = r.ClosingReading!.Value;

        if (!string.IsNullOrWhiteSpace(sheet.Notes))
            _db.AuditLogEntries.Add(new AuditLogEntry
            {
                UserId = sheet.AttendantUserId, Module = "FuelStation", Action = AuditAction.Created,
                RecordType = "DaySheet", RecordId = shiftId,
                NewValuesJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["notes"] = sheet.Notes.Trim() }),
                Timestamp = DateTime.UtcNow
            });
        await _db.SaveChangesAsync(ct);

        return new DaySheetResultDto(shiftId, liters, amount, expected,
            sheet.CashCounted is { } counted ? counted - expected : null, warnings);
    }

    private static void Validate(DaySheetDto sheet)
    {
        if (sheet.ClosedAt <= sheet.OpenedAt) throw new InvalidOperationException("The shift must end after it starts.");
        // The shift is already over when this sheet is made, so its end can't lie in the future
        // (five minutes of slack).
        if (sheet.ClosedAt > DateTime.Now.AddMinutes(5))
            throw new InvalidOperationException("A day sheet is for a shift that has ended - its end time can't be in the future.");
        // A sheet of credit slips alone passes. Readings alone pass too.
        if (sheet.Readings.Count == 0 && sheet.Slips.Count == 0)
            throw new InvalidOperationException("Enter at least the nozzle readings.");
        // Two rows for one nozzle would count its movement twice.
        if (sheet.Readings.GroupBy(r => r.NozzleId).Any(g => g.Count() > 1)) throw new InvalidOperationException("A nozzle is on the sheet twice.");
        foreach (var r in sheet.Readings)
        {
            if (r.ClosingReading < r.OpeningReading) throw new InvalidOperationException($"A closing meter ({r.ClosingReading:N2}) is below its opening ({r.OpeningReading:N2}).");
            // And not above what the meter turned: a test larger than the meter movement is a
            // misplaced decimal point.
            if (r.TestLiters < 0 || r.TestLiters > r.ClosingReading - r.OpeningReading)
                throw new InvalidOperationException($"Test liters ({r.TestLiters:N2}) must be between 0 and what the meter moved ({r.ClosingReading - r.OpeningReading:N2}).");
        }
        if (sheet.Slips.Any(s => s.Liters <= 0 || s.Rate <= 0)) throw new InvalidOperationException("Every credit slip needs liters and a rate.");
        if (sheet.Vouchers.Any(v => v.Amount <= 0)) throw new InvalidOperationException("Every receipt and payment needs an amount.");
    }
}
