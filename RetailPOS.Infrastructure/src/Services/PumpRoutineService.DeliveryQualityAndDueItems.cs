using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
#if LEGACY_DUPLICATE // other version (UnitOfSales, per-product rows); PumpRoutineService.DaySummaries.cs builds the day summaries
    public async Task<IReadOnlyList<PumpDaySummaryDto>> GetDailySummaryAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Grouping by date and product happens after loading.
        var rows = await _db.UnitOfSales.AsNoTracking()
            .Where(u => u.MeterDate >= from.Date && u.MeterDate <= to.Date)
            .Select(u => new
            {
                u.MeterDate,
                Product = u.Nozzle!.Product!.Name,
                u.Liters,
                u.Amount
            })
            .ToListAsync(ct);

        // group client-side by (date, product)
        return rows
            .GroupBy(r => new { Date = r.MeterDate.Date, r.Product })
            .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Product)
            .Select(g => new PumpDaySummaryDto(
                g.Key.Date,
                g.Key.Product,
                g.Sum(x => x.Liters),
                g.Sum(x => x.Amount),
                g.Count()))
            .ToList();
    }
#endif

    public async Task<IReadOnlyList<DeliveryQualityDto>> GetDeliveryQualityAsync(DateTime from, DateTime to, string? search, CancellationToken ct)
    {
        // The end bound is exclusive midnight after `to`, so receipts at any time on `to` count.
        // For example, `to` = 5th 14:00 gives an end of 6th 00:00.
        var end = to.Date.AddDays(1);
        var q = _db.TankReceipts.AsNoTracking()
            .Where(r => r.ReceiptDate >= from.Date && r.ReceiptDate < end);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(r => (r.SealNumbers != null && r.SealNumbers.Contains(s)) ||
                             (r.TankLorryNo != null && r.TankLorryNo.Contains(s)) ||
                             (r.SupplierInvoiceNo != null && r.SupplierInvoiceNo.Contains(s)) ||
                             (r.DriverName != null && r.DriverName.Contains(s)));
        }

        var rows = await q.OrderByDescending(r => r.ReceiptDate).ThenByDescending(r => r.Id)
            .Select(r => new { r, Tank = r.Tank!.Name, Product = r.Tank.Product!.Name, Supplier = r.Supplier!.Name })
            .ToListAsync(ct);

        return rows.Select(x =>
        {
            var r = x.r;
            var grossDelta = r.DipAfterLiters - r.DipBeforeLiters;
            // The 15 C volume needs a positive observed density and a temperature. Otherwise it
            // stays null and the 15 C check is skipped.
            decimal? vol15 = r.ObservedDensity is > 0 && r.TemperatureC is { } t
                ? Math.Round(grossDelta * Vcf15(r.ObservedDensity.Value, t), 2)
                : null;

            var issues = new List<string>();
            if (r.SealsIntact == false) issues.Add("Seals not intact");
            // Both densities are compared in kg/m3, and a difference over 3 is flagged.
            if (r.InvoiceDensity is { } inv && r.ObservedDensity is { } obs && Math.Abs(KgM3(inv) - KgM3(obs)) > 3)
                issues.Add($"Density off by {Math.Abs(KgM3(inv) - KgM3(obs)):N1} kg/m3 (possible mixing)");
            // The tolerance is 0.5% of the stated quantity. For 12,000 L stated, this flags only a
            // variance below -60 L.
            if (r.SupplierStatedQuantityLiters > 0 && r.VarianceLiters < -r.SupplierStatedQuantityLiters * 0.005m)
                issues.Add($"Short by {-r.VarianceLiters:N0} L");
            // This uses the same 0.5% rule on the 15 C volume. For 12,000 L stated, a value below
            // 11,940 L is flagged.
            if (vol15 is { } v15 && r.SupplierStatedQuantityLiters > 0
                && v15 < r.SupplierStatedQuantityLiters * 0.995m)
                issues.Add($"Short at 15 C by {r.SupplierStatedQuantityLiters - v15:N0} L");

            return new DeliveryQualityDto(
                r.Id, r.ReceiptDate, x.Tank, x.Product, x.Supplier,
                r.SupplierInvoiceNo, r.TankLorryNo, r.DriverName, r.SealNumbers, r.SealsIntact,
                r.InvoiceDensity, r.ObservedDensity, r.TemperatureC, r.SupplierStatedQuantityLiters,
                grossDelta, vol15, r.VarianceLiters, issues, r.UnloadChecklist);
        }).ToList();
    }

    public async Task<IReadOnlyList<DueItemDto>> GetDueItemsAsync(int withinDays, CancellationToken ct)
    {
        var horizon = DateTime.Today.AddDays(withinDays);
        var due = new List<DueItemDto>();

        // nozzle meter calibration + stamping
        var nozzles = await _db.Nozzles.AsNoTracking()
            .Where(n => n.Status == NozzleStatus.Active)
            .Select(n => new { Name = n.Pump!.Name + " / " + n.NozzleNumber, n.LastCalibratedAt, n.CalibrationIntervalDays,
                               n.StampingValidUntil, n.StampingCertificateNo })
            .ToListAsync(ct);

        foreach (var n in nozzles)
        {
            // A null or non-positive interval means no calibration item for that nozzle.
            if (n.CalibrationIntervalDays is { } itv && itv > 0)
            {
                // A nozzle never calibrated is treated as last calibrated one interval ago, which
                // makes it due today.
                var last = n.LastCalibratedAt ?? DateTime.Today.AddDays(-itv);
                var next = last.Date.AddDays(itv);
                // Past dates also pass this check, so overdue items are listed with negative days
                // remaining.
                if (next <= horizon)
                    due.Add(new DueItemDto(next, "Meter calibration", n.Name, null, (int)(next - DateTime.Today).TotalDays));
            }
            if (n.StampingValidUntil is { } s && s.Date <= horizon)
                due.Add(new DueItemDto(s.Date, "Stamping certificate", n.Name, n.StampingCertificateNo, (int)(s.Date - DateTime.Today).TotalDays));
        }

        // station register
        var register = await GetRegisterDueAsync(withinDays, ct);
        foreach (var r in register)
            due.Add(new DueItemDto(r.DueDate!.Value.Date, r.Kind, r.Title, r.RefNo, (int)(r.DueDate!.Value.Date - DateTime.Today).TotalDays));

        return due.OrderBy(i => i.DueDate).ToList();
    }

#if LEGACY_DUPLICATE // other version (ExpenseBudgets table); PumpRoutineService.ExpenseBudget.cs builds the budget sheet
    public async Task<IReadOnlyList<ExpenseBudgetDto>> GetBudgetsAsync(int year, int month, CancellationToken ct)
    {
        var cats = await _db.ExpenseCategories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.SortOrder).ToListAsync(ct);
        var budgets = await _db.ExpenseBudgets.AsNoTracking().Where(b => b.Year == year && b.Month == month).ToDictionaryAsync(b => b.CategoryId, b => b.Amount, ct);
        var actuals = await _reports.GetExpenseActualsByCategoryAsync(year, month, ct);
        var list = new List<ExpenseBudgetDto>();
        foreach (var c in cats)
        {
            // Only top-level categories carry a currency. Child categories get an empty string.
            var cur = c.ParentId is null ? await BudgetCurrencyAsync(ct) : "";
            budgets.TryGetValue(c.Id, out var cap);
            actuals.TryGetValue(c.Id, out var actual);
            // A missing or zero budget becomes null. A missing actual stays at the default zero.
            list.Add(new ExpenseBudgetDto(c.Id, c.Name, cap > 0 ? cap : null, actual, cur));
        }
        return list;
    }
#endif
}
