using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Generic Pump Routines: CCTV checklist + combo rules (settings-backed),
/// credit-bills-by-driver aggregation, and daily-profit rollup.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
#if LEGACY_DUPLICATE // other version (CctvSetting, no date range); PumpRoutineService.CctvChecks.cs is built
    public async Task<IReadOnlyList<CctvCheckDto>> GetCctvChecksAsync(CancellationToken ct = default)
    {
        var raw = await _settings.GetValueAsync(CctvSetting, ct) ?? "";
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<CctvCheckDto>();

        // TrimEntries also strips the '\r' left by CRLF line endings, and blank lines are dropped.
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var checks = new List<CctvCheckDto>(lines.Length);

        foreach (var line in lines)
        {
            // Format: Order | Enabled(1/0) | Label | Ar-Label | Mandatory(1/0)
            var p = line.Split('|').Select(x => x.Trim()).ToArray();
            if (p.Length < 3) continue; // malformed — skip, don't fail the batch

            // A non-numeric order drops the whole line.
            if (!int.TryParse(p[0], out var order)) continue;
            // Any value other than exactly "0", including a blank field, counts as enabled.
            var enabled = p.Length <= 1 || !string.Equals(p[1], "0", StringComparison.Ordinal);
            // Mandatory only when a fifth field is exactly "1"; a missing field means not
            // mandatory.
            var mandatory = p.Length > 4 && string.Equals(p[4], "1", StringComparison.Ordinal);

            checks.Add(new CctvCheckDto(order, enabled, p[2], p.Length > 3 ? p[3] : null, mandatory));
        }

        // OrderBy is stable, so lines sharing an order keep their order in the setting.
        return checks.OrderBy(c => c.Order).ToList();
    }
#endif

    public async Task<IReadOnlyList<ComboRuleDto>> GetComboRulesAsync(CancellationToken ct = default)
    {
        var raw = await _settings.GetValueAsync(ComboSetting, ct) ?? "";
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<ComboRuleDto>();

        var rules = new List<ComboRuleDto>();
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var line in lines)
        {
            // Format: Liters | ProductCodeOrBarcode | Price
            var p = line.Split('|').Select(x => x.Trim()).ToArray();
            if (p.Length < 2) continue;

            // Invariant culture, so "12.5" reads as twelve and a half whatever the server culture.
            if (!decimal.TryParse(p[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var min))
                continue;

            // One query per line; the first product whose code or barcode matches wins, and an
            // unknown product drops the line.
            var product = await _db.Products.AsNoTracking()
                .Where(x => x.Code == p[1] || x.Barcode == p[1])
                .Select(x => new { x.Id, x.Name })
                .FirstOrDefaultAsync(ct);
            if (product is null) continue;

            // Optional price; non-positive falls back to 1.
            var price = p.Length > 2 && decimal.TryParse(p[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var np) && np > 0 ? np : 1m;
            rules.Add(new ComboRuleDto(min, product.Id, product.Name, price));
        }

        // Highest liter threshold first; equal thresholds keep their setting order.
        return rules.OrderByDescending(r => r.MinLiters).ToList();
    }

    public async Task<IReadOnlyList<DriverCreditDto>> GetCreditByDriverAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // A 'to' of 14:30 on a day gives midnight after that day, so the whole of that day is
        // counted.
        var end = to.Date.AddDays(1); // exclusive upper bound

        // Load drivers and sales, then join and aggregate in memory.
        var drivers = await _db.CreditDrivers.AsNoTracking()
            .Where(d => d.CreditVehicleId != null && d.IsActive)
            .Select(d => new { VehicleId = d.CreditVehicleId!.Value, d.Name })
            .ToListAsync(ct);

        var sales = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.SlipDate >= from.Date && s.SlipDate < end)
            .Select(s => new
            {
                s.CreditVehicleId,
                Plate = s.CreditVehicle!.PlateNumber,
                Customer = s.CreditVehicle.Customer!.Name,
                s.LitersSold,
                s.Amount
            })
            .ToListAsync(ct);

        // Name comes from the first active driver on the vehicle, then the customer, then "Unknown
        // Driver"; plate and customer come from the group's first sale.
        return sales.GroupBy(s => s.CreditVehicleId)
                     .Select(g => new DriverCreditDto(
                        drivers.FirstOrDefault(d => d.VehicleId == g.Key)?.Name
                            ?? g.First().Customer ?? "Unknown Driver",
                        g.First().Plate,
                        g.First().Customer,
                        g.Count(),
                        g.Sum(x => x.LitersSold),
                        g.Sum(x => x.Amount)))
                     .OrderBy(d => d.DriverName)
                     .ThenBy(d => d.Plate)
                     .ToList();
    }

#if LEGACY_DUPLICATE // other version (AccountTransactions); PumpRoutineService.DailyProfit.cs fills DailyProfitDto
    public async Task<IReadOnlyList<DailyProfitDto>> GetDailyProfitAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var start = from.Date;
        var end = to.Date.AddDays(1); // exclusive upper bound

        // Voided rows and other branches are excluded; grouping by day and account type runs in
        // the database.
        var perDay = await _db.AccountTransactions.AsNoTracking()
            .Where(t => t.OwnerType == AccountOwnerType.Business
                     && t.BranchId == _branch.BranchId
                     && !t.IsVoided
                     && t.TransactionDate >= start
                     && t.TransactionDate < end)
            .GroupBy(t => new { t.TransactionDate.Date, t.AccountType })
            .Select(g => new
            {
                g.Key.Date,
                AccountType = g.Key.AccountType,
                SalesAmount = g.Sum(t => t.CreditAmount - t.DebitAmount),
                ExpenseAmount = g.Sum(t => t.DebitAmount - t.CreditAmount)
            })
            .ToListAsync(ct);

        // Sales nets credits minus debits (500 credit, 20 debit gives 480), expenses net the
        // reverse; other account types add nothing, but their days still get a row.
        return perDay.GroupBy(x => x.Date)
                      .Select(g => new DailyProfitDto(
                          g.Key,
                          g.Where(x => x.AccountType is AccountType.Sales or AccountType.Income)
                           .Sum(x => x.SalesAmount),
                          g.Where(x => x.AccountType is AccountType.Expense or AccountType.CostOfGoodsSold)
                           .Sum(x => x.ExpenseAmount)))
                      .OrderBy(d => d.Date)
                      .ToList();
    }
#endif
}
