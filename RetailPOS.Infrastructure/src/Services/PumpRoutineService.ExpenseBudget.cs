using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<ExpenseBudgetDto>> GetExpenseBudgetAsync(int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        // Half-open month range; AddMonths rolls December into January of the next year.
        var end = start.AddMonths(1);

        var categories = await _db.ExpenseCategories.AsNoTracking()
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        // Single grouped query for the period's expense totals per category.
        var actualsByCategory = await _db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= start && e.ExpenseDate < end)
            .GroupBy(e => e.CategoryId)
            .Select(g => new { CategoryId = g.Key, Total = g.Sum(e => e.Amount) })
            .ToDictionaryAsync(x => x.CategoryId, x => x.Total, ct);

        var result = new List<ExpenseBudgetDto>();
        foreach (var category in categories)
        {
            var setting = await _settings.GetValueAsync(BudgetPrefix + category.Id.ToString(), ct);
            // A missing or unparseable budget setting counts as 0; the invariant culture keeps
            // "1500.50" parsing the same on any server culture.
            var budget = decimal.TryParse(setting, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
            var actual = actualsByCategory.GetValueOrDefault(category.Id);

            // Categories with neither a budget nor spending in the month are left out.
            if (budget != 0 || actual != 0)
            {
                // Remaining is negative when overspent, e.g. budget 1000 and actual 1200 give -200
                // and a flag; a zero budget is never flagged.
                result.Add(new ExpenseBudgetDto(
                    category.Id,
                    category.Name,
                    budget,
                    actual,
                    budget - actual,
                    budget > 0 && actual > budget));
            }
        }

        return result;
    }

    // First observed pump price / employee deduction / settlement company per
    // (pump, shift) for the date range, read in bulk.
#if LEGACY_DUPLICATE // other version (FuelPriceHistories, ShiftPumpReadings, settlements); PumpRoutineService.FuelMargin.cs builds the margins
    public async Task<IReadOnlyList<FuelMarginDto>> GetFuelMarginAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var history = await _db.FuelPriceHistories.AsNoTracking()
            .Where(h => h.ChangedAt >= from && h.ChangedAt < to)
            .Select(h => new { h.PumpId, h.ChangedAt, h.OldPrice, h.NewPrice, h.Reason })
            .ToListAsync(ct);

        var shiftPumpIds = await _db.ShiftPumpReadings.AsNoTracking()
            .Where(r => r.CreatedAt >= from && r.CreatedAt < to)
            .Select(r => r.PumpId)
            .Distinct()
            .ToListAsync(ct);

        var historyPumpIds = history.Select(h => h.PumpId).Distinct().ToList();
        var pumpsInRange = await _db.Pumps.AsNoTracking()
            .Where(p => shiftPumpIds.Contains(p.Id) || historyPumpIds.Contains(p.Id))
            .Select(p => new { p.Id, p.DefaultPrice })
            .ToListAsync(ct);
        var knownPumpIds = pumpsInRange.Select(p => p.Id).ToHashSet();

        var pumpPriceByShift = new Dictionary<(int PumpId, long ShiftId), decimal>();
        var orderedHistory = history.OrderBy(h => h.ChangedAt).ToList();
        foreach (var reading in await _db.ShiftPumpReadings.AsNoTracking()
                     .Where(r => r.CreatedAt >= from && r.CreatedAt < to)
                     .Select(r => new { r.ShiftId, r.PumpId, r.CreatedAt })
                     .ToListAsync(ct))
        {
            if (!knownPumpIds.Contains(reading.PumpId))
                continue;

            // Price in effect at the reading is the NewPrice of the latest change at or before the
            // reading time.
            var effectivePrice = orderedHistory
                .Where(h => h.PumpId == reading.PumpId && h.ChangedAt <= reading.CreatedAt)
                .OrderByDescending(h => h.ChangedAt)
                .FirstOrDefault()?.NewPrice;
            if (effectivePrice is null)
            {
                // With no earlier change, the OldPrice of the first later change is the price that
                // held before it.
                effectivePrice = orderedHistory
                    .Where(h => h.PumpId == reading.PumpId)
                    .OrderBy(h => h.ChangedAt)
                    .FirstOrDefault()?.OldPrice;
            }

            // Pumps with no price change in the range fall back to their default price.
            pumpPriceByShift[(reading.PumpId, reading.ShiftId)] = effectivePrice
                ?? pumpsInRange.First(p => p.Id == reading.PumpId).DefaultPrice;
        }

        // Only readings reconciled by employee deduction contribute, summed per pump and shift.
        var employeeDeductionByPumpShift = await _db.ShiftPumpReadings.AsNoTracking()
            .Where(r => r.CreatedAt >= from && r.CreatedAt < to && r.ReconciliationMode == "Employee deduction")
            .GroupBy(r => new { r.PumpId, r.ShiftId })
            .Select(g => new { g.Key.PumpId, g.Key.ShiftId, Deduction = g.Sum(r => r.EmployeeDeduction) })
            .ToDictionaryAsync(x => (x.PumpId, x.ShiftId), x => x.Deduction, ct);

        var landingSettlements = await _db.Settlements.AsNoTracking()
            .Where(s => s.Kind == SettlementKind.LandingSales && s.ConfirmedAt >= from && s.ConfirmedAt < to)
            .Select(s => new { s.Id, s.ShiftId })
            .ToListAsync(ct);
        var landingSettlementIds = landingSettlements.Select(s => s.Id).ToList();

        var landingLineRows = await _db.SettlementLines.AsNoTracking()
            .Where(l => l.IsFuel && l.QuantityLiters.HasValue && l.LinkedPumpId.HasValue && landingSettlementIds.Contains(l.SettlementId))
            .Select(l => new { l.SettlementId, l.LinkedPumpId, l.QuantityLiters, l.UnitCostPrice })
            .ToListAsync(ct);

        // SettlementId -> company name (first sales invoice wins)
        var companyBySettlement = new Dictionary<int, string>();
        // Ordering by Id makes TryAdd keep the lowest-id invoice for each settlement.
        foreach (var inv in await _db.SalesInvoices.AsNoTracking()
                     .Where(i => i.SettlementId.HasValue && landingSettlementIds.Contains(i.SettlementId!.Value))
                     .OrderBy(i => i.Id)
                     .Select(i => new { i.SettlementId, i.Company.Name })
                     .ToListAsync(ct))
        {
            if (inv.SettlementId is int setId)
                companyBySettlement.TryAdd(setId, inv.Name);
        }

        var settlementShift = landingSettlements.ToDictionary(s => s.Id, s => s.ShiftId);
        var result = new List<FuelMarginDto>();
        foreach (var line in landingLineRows.Where(l => l.LinkedPumpId.HasValue))
        {
            if (!settlementShift.TryGetValue(line.SettlementId, out var shiftId))
                continue;

            var costPerLitre = line.UnitCostPrice;
            var pumpId = line.LinkedPumpId!.Value;
            var sellPerLitre = pumpPriceByShift.TryGetValue((pumpId, shiftId), out var price)
                ? price
                : (decimal?)null;
            // The pump-and-shift employee deduction is added once, to the first landing line for that
            // pump and shift, e.g. 500 L plus a 20 L deduction gives 520 L.
            var liters = line.QuantityLiters!.Value + (employeeDeductionByPumpShift.Remove((pumpId, shiftId), out var deduction) ? deduction : 0m);
            // Multiplication binds tighter than ??, so a shift with no known pump price gives
            // revenue 0 rather than an error; 520 L at 2.18 gives 1133.60.
            var revenue = Math.Round(liters * sellPerLitre ?? 0m, 2);
            var totalCost = Math.Round(liters * costPerLitre, 2);
            // "-" marks a settlement with no linked sales invoice.
            var company = companyBySettlement.GetValueOrDefault(line.SettlementId, "-");

            result.Add(new FuelMarginDto(shiftId, pumpId.ToString(), Math.Round(liters, 3), costPerLitre, sellPerLitre, revenue, totalCost, Math.Round(revenue - totalCost, 2), company));
        }

        return result;
    }
#endif
}
