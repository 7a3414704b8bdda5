/*
 * Imports a shift's closing nozzle meter readings and a set of tank dips from CSV text, and posts
 * recurring expenses that have fallen due. Both imports parse rows with CsvRows and Num, match
 * each row against rows loaded once up front, hand each match to the fuel service, and return a
 * count of saved rows with failure messages. Expense posting uses the expense service, Next and
 * the tracked context.
 */
namespace RetailPOS.Infrastructure.Services;

using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The attendant's pump-side routines that don't belong to the counter-POS:
///   • the closing meter readings of a shift, imported from a flat table
///   • the ATG/probe tank dips
///   • recurring expenses that have fallen due
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<PumpImportResultDto> ImportControllerReadingsAsync(int shiftSessionId, string csv, CancellationToken ct = default)
    {
        // Loads only this shift's readings still lacking a closing value, so a nozzle that is
        // already closed finds no match.
        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ShiftSessionId == shiftSessionId && r.ClosingReading == null)
            .Select(r => new
            {
                r.Id, r.NozzleId,
                Pump = r.Nozzle.Pump.Name, PumpCode = r.Nozzle.Pump.Code,
                r.Nozzle.NozzleNumber, r.OpeningReading
            }).ToListAsync(ct);
        var saved = 0; var fails = new List<string>();

        foreach (var row in CsvRows(csv))
        {
            if (!Num(row[^1], out var meter))
            {
                // A failing first row that holds any number is reported, while a header such as
                // "Pump,Nozzle,Meter" is skipped silently. Later bad rows are skipped silently.
                if (saved + fails.Count == 0 && row.Any(c => Num(c, out _))) fails.Add("Not a meter reading: " + string.Join(",", row));
                continue;
            }
            // With three or more cells, row[0] is the pump name or code and row[1] the nozzle
            // number. Otherwise row[0] is the nozzle id or number. The first match wins.
            var r = row.Length >= 3
                ? readings.FirstOrDefault(r => (r.Pump.Equals(row[0], StringComparison.OrdinalIgnoreCase) || r.PumpCode.Equals(row[0], StringComparison.OrdinalIgnoreCase)) && r.NozzleNumber.Equals(row[1], StringComparison.OrdinalIgnoreCase))
                : readings.FirstOrDefault(r => r.NozzleId.ToString(System.Globalization.CultureInfo.InvariantCulture) == row[0] || r.NozzleNumber.Equals(row[0], StringComparison.OrdinalIgnoreCase));
            if (r == null) { fails.Add($"No open reading for {string.Join(" / ", row[..^1])}"); continue; }
            // A failure on one row is recorded, and the rest of the import still runs.
            try { await _fuel.SaveClosingReadingAsync(r.Id, new SaveClosingReadingDto(meter, null), ct); saved++; }
            catch (Exception e) { fails.Add($"{r.Pump} / {r.NozzleNumber}: {e.Message}"); }
        }
        return new(saved, fails);
    }

    /// <summary>Dips read from an ATG export are tagged "[ATG]" so they can be told apart later.</summary>
    public async Task<PumpImportResultDto> ImportTankGaugeAsync(string csv, int userId, CancellationToken ct = default)
    {
        var tanks = await _db.Tanks.AsNoTracking().Where(t => t.IsActive).Select(t => new { t.Id, t.Code, t.Name }).ToListAsync(ct);
        var saved = 0; var fails = new List<string>();
        foreach (var row in CsvRows(csv))
        {
            // A non-numeric level is skipped silently until something has been saved or has
            // failed, and is reported after that.
            if (!Num(row[1], out var level)) { if (saved + fails.Count > 0) fails.Add("Not a level: " + string.Join(",", row)); continue; }
            var tank = tanks.FirstOrDefault(t => t.Code.Equals(row[0], StringComparison.OrdinalIgnoreCase) || t.Name.Equals(row[0], StringComparison.OrdinalIgnoreCase));
            if (tank == null) { fails.Add($"No tank called {row[0]}"); continue; }
            // The optional third and fourth cells are water and the time. A missing or unparseable
            // time falls back to local now.
            decimal? water = row.Length > 2 && Num(row[2], out var w) ? w : null;
            var at = row.Length > 3 && DateTime.TryParse(row[3], System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : DateTime.Now;
            try
            {
                await _fuel.RecordTankDipAsync(new CreateTankDipReadingDto(tank.Id, at, level, water, userId, "[ATG]"), ct);
                saved++;
            }
            catch (Exception e) { fails.Add($"{tank.Name}: {e.Message}"); }
        }
        return new(saved, fails);
    }

    /// <summary>
    /// Posts every recurring expense that has fallen due, once for each period missed, and moves its next due date on.
    /// Returns how many expenses were posted.
    /// </summary>
    public async Task<int> PostDueRecurringExpensesAsync(CancellationToken ct = default)
    {
        // Returns zero when no expense service is present.
        if (_expenses == null) return 0;
        var n = 0;
        // Entities stay tracked, so the NextDueDate changes made below are persisted.
        foreach (var r in await _db.Expenses.Where(e => e.IsRecurring && e.NextDueDate != null && e.NextDueDate <= DateTime.Today).ToListAsync(ct))
        {
            // Posts one expense per pass, dated at its due date, until Next carries the date past
            // today.
            while (r.NextDueDate <= DateTime.Today)
            {
                var due = r.NextDueDate.Value;
                await _expenses.CreateAsync(new UpsertExpenseDto(due, r.ExpenseType, r.CategoryId, r.PaidTo,
                        string.IsNullOrWhiteSpace(r.Description) ? "Recurring" : r.Description + " (recurring)",
                        r.Amount, r.PaymentMode.ToString(), null, r.MoneyAccountId), ct);
                // A null rule is treated as "Monthly".
                r.NextDueDate = Next(due, r.RecurrenceRule ?? "Monthly");
                n++;
            }
            // Saves after each expense's catch-up. n counts each posted entry, not each expense.
            await _db.SaveChangesAsync(ct);
        }
        return n;
    }
}
