using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
#if LEGACY_DUPLICATE // other version (StockMovements, DepotTanks, MonthlyReturnDto of other fields); the stock-ledger version below is built
    public async Task<IReadOnlyList<MonthlyReturnDto>> GetMonthlyReturnAsync(
        int year, int month, CancellationToken ct = default)
    {
        // An out-of-range month or year throws ArgumentOutOfRangeException here.
        var firstDay = new DateTime(year, month, 1);
        var lastDay  = firstDay.AddMonths(1).AddDays(-1);
        var periodFrom = firstDay;
        // periodTo is the first day of the next month, used with "<", so the whole of lastDay is
        // included. For February 2024 it is 1 March and lastDay is 29 February.
        var periodTo   = lastDay.AddDays(1); // exclusive

        var pumpIds = await _db.Pumps.AsNoTracking()
            .Select(p => p.Id).ToListAsync(ct);

        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ShiftSession != null
                     && r.ShiftSession.OpenedAt >= periodFrom
                     && r.ShiftSession.OpenedAt <  periodTo)
            .Select(r => new { r.Nozzle!.PumpId, r.OpeningReading, r.ClosingReading })
            .ToListAsync(ct);

        var movements = await _db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == StockReferenceType.PumpShift &&
                        m.CreatedDate >= periodFrom &&
                        m.CreatedDate <  periodTo &&
                        m.Quantity > 0)
            .Select(m => new { m.ProductId, m.CreatedDate, m.ReferenceType, m.Quantity })
            .ToListAsync(ct);

        var tanks = await _db.DepotTanks.AsNoTracking()
            .Select(t => new { t.ProductId, t.CurrentQuantity, t.MinimumThreshold })
            .ToListAsync(ct);

        // A reading with no closing value, such as an open shift, adds 0 liters.
        var meter = readings.Sum(r =>
            r.ClosingReading.HasValue ? r.ClosingReading.Value - r.OpeningReading : 0m);
        var tank  = movements.Sum(m => m.Quantity);

        // Pct is the current level as a share of the minimum, e.g. 450 / 1,500 = 30.0. A zero
        // minimum gives 100. The lowest tanks come first.
        var lowItems = tanks
            .Where(t => t.CurrentQuantity < t.MinimumThreshold)
            .Select(t => new
            {
                t.ProductId,
                Pct = t.MinimumThreshold > 0
                    ? Math.Round(t.CurrentQuantity / t.MinimumThreshold * 100m, 1)
                    : 100m
            })
            .OrderBy(t => t.Pct)
            .ToList();

        // Names are looked up only for tanks below their minimum, so other TankDetails rows show
        // "?".
        var productNameById = lowItems.Count == 0
            ? new Dictionary<int, string>()
            : await _db.Products.AsNoTracking()
                  .Where(p => lowItems.Select(l => l.ProductId).Contains(p.Id))
                  .Select(p => new { p.Id, p.Name })
                  .ToDictionaryAsync(p => p.Id, p => p.Name ?? "?", ct);

        return new[] { new MonthlyReturnDto(
            Month: $"{year}-{month:00}",
            PeriodFrom: firstDay,
            PeriodTo: lastDay,
            PosSalesLiters: movements.Select(m => m.Quantity).Sum(),
            PumpMeterLiters: meter,
            PumpMovements: movements.Select(m => new PumpMovementRowDto(
                ProductId: m.ProductId,
                NozzleNumber: 0,
                PumpName: "",
                OpenedAt: m.CreatedDate,
                SoldLiters: m.Quantity)).ToList(),
            TankUsageLiters: tank,
            TankDetails: tanks.Select(t => new TankLevelDto(
                ProductId: t.ProductId,
                ProductName: productNameById.TryGetValue(t.ProductId, out var name) ? name : "?",
                CurrentQty: t.CurrentQuantity,
                MinimumThreshold: t.MinimumThreshold)).ToList(),
            VariancePct: movements.Sum(m => m.Quantity) == 0m
                ? 0m
                : Math.Round((meter - tank) / movements.Sum(m => m.Quantity) * 100m, 2)) };
    }
#endif

    /// <summary>
    /// The month's stock return per fuel product, from the stock ledger: opening, received, sold,
    /// own use, gain/loss (dip variances and test losses), other movements and closing litres, with
    /// the month's fuel sales value and the tax inside it (line totals include tax).
    /// </summary>
    public async Task<IReadOnlyList<MonthlyReturnDto>> GetMonthlyReturnAsync(int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        var fuel = await FuelIdsAsync(ct);
        var moves = await _db.StockLedgerEntries.AsNoTracking()
            .Where(e => fuel.Contains(e.ProductId) && e.TransactionDate < end)
            .Select(e => new { e.ProductId, e.TransactionDate, e.ReferenceType, e.QuantityChangeBaseUnit })
            .ToListAsync(ct);
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => fuel.Contains(l.ProductId) && l.SalesInvoice!.Status == SalesInvoiceStatus.Completed
                && l.SalesInvoice.InvoiceDate >= start && l.SalesInvoice.InvoiceDate < end)
            .Select(l => new { l.ProductId, l.LineTotal, l.TaxPct })
            .ToListAsync(ct);
        var names = await _db.Products.AsNoTracking().Where(p => fuel.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return fuel.Select(id =>
        {
            var m = moves.Where(e => e.ProductId == id && e.TransactionDate >= start).ToList();
            decimal Sum(params StockReferenceType[] kinds) =>
                m.Where(e => kinds.Contains(e.ReferenceType)).Sum(e => e.QuantityChangeBaseUnit);
            var opening = moves.Where(e => e.ProductId == id && e.TransactionDate < start).Sum(e => e.QuantityChangeBaseUnit);
            var received = Sum(StockReferenceType.PurchaseInvoice, StockReferenceType.TankReceipt, StockReferenceType.PurchaseReturn, StockReferenceType.PurchaseVoid);
            var sold = -Sum(StockReferenceType.SaleInvoice, StockReferenceType.SaleReturn, StockReferenceType.SaleVoid);
            var ownUse = -Sum(StockReferenceType.FuelOwnUse);
            var gainLoss = Sum(StockReferenceType.DipVariance, StockReferenceType.NozzleTestLoss);
            var closing = opening + m.Sum(e => e.QuantityChangeBaseUnit);
            var other = closing - opening - received + sold + ownUse - gainLoss;
            var pl = lines.Where(l => l.ProductId == id).ToList();
            var value = pl.Sum(l => l.LineTotal);
            var tax = Math.Round(pl.Sum(l => l.TaxPct > 0 ? l.LineTotal - l.LineTotal / (1m + l.TaxPct / 100m) : 0m), 2);
            return new MonthlyReturnDto(names.GetValueOrDefault(id, "?"), opening, received, sold, ownUse, gainLoss,
                other, closing, value, tax);
        }).OrderBy(r => r.ProductName).ToList();
    }

    /// <summary>
    /// Both ends are whole days, and every entry on the "to" date is included.
    /// </summary>
    public async Task<IReadOnlyList<NozzleDowntimeDto>> GetNozzleDowntimeAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // We use the register kind "NozzleDown" entries as the source of truth.
        var downEntries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "NozzleDown"
                     && e.EntryDate >= from.Date
                     && e.EntryDate <  to.Date.AddDays(1)
                     && e.PumpId != null)
            .Select(e => new { PumpId = e.PumpId!.Value, e.Quantity })
            .ToListAsync(ct);

        var result = new List<NozzleDowntimeDto>();

        foreach (var g in downEntries.GroupBy(d => d.PumpId))
        {
            var pumpName = await _db.Pumps.AsNoTracking()
                .Where(p => p.Id == g.Key)
                .Select(p => p.Name)
                .FirstOrDefaultAsync(ct) ?? "?";

            // Derive avg rate from last 30 days of readings for this pump
            var since = DateTime.Today.AddDays(-30);
            // The rate always comes from the 30 days before today, whatever from/to was asked for.
            // Only shifts that have closed are counted.
            var rates = await _db.NozzleShiftReadings.AsNoTracking()
                .Where(r => r.Nozzle!.PumpId == g.Key
                         && r.ClosingReading != null
                         && r.ShiftSession!.OpenedAt >= since
                         && r.ShiftSession!.ClosedAt != null)
                .Select(r => new
                {
                    Liters = r.ClosingReading!.Value - r.OpeningReading,
                    r.UnitPriceAtReading,
                    r.ShiftSessionId,
                    r.ShiftSession!.OpenedAt,
                    Closed = r.ShiftSession.ClosedAt!.Value
                })
                .ToListAsync(ct);

            // A session has one reading per nozzle, so its hours are counted once. The first row
            // stands for the group because all rows share the same open and close times. For
            // example, two nozzles in one 8 h shift selling 400 L and 240 L give 640 / 8 = 80 L/h.
            var totalHrs = rates.GroupBy(r => r.ShiftSessionId)
                .Sum(s => (decimal)(s.First().Closed - s.First().OpenedAt).TotalHours);
            var ratePerHour = totalHrs > 0
                ? Math.Round(rates.Sum(r => r.Liters) / totalHrs, 2)
                : 0m;
            // This is a plain mean over readings, not weighted by liters.
            var avgPrice = rates.Count > 0
                ? rates.Average(r => r.UnitPriceAtReading)
                : 0m;

            // Quantity on a NozzleDown entry is read as hours down. At 80 L/h, 3 hours gives a
            // lost-sales estimate of 240 L, and the cash figure multiplies that by avgPrice.
            var totalDownHrs = g.Sum(d => d.Quantity);
            result.Add(new NozzleDowntimeDto(
                PumpId: g.Key,
                PumpName: pumpName,
                Times: g.Count(),
                Hours: totalDownHrs,
                LitersPerHourUsual: ratePerHour,
                LostLitersEstimate: Math.Round(ratePerHour * totalDownHrs, 1),
                LostSalesEstimate: Math.Round(ratePerHour * totalDownHrs * avgPrice, 2)));
        }

        // The pumps with the most lost liters come first.
        return result.OrderByDescending(r => r.LostLitersEstimate).ToList();
    }

    public async Task<IReadOnlyList<NozzleShareDto>> GetNozzleShareAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Closed readings of shifts opened in the range: each nozzle's litres after test litres.
        var end = to.Date.AddDays(1);
        var list = (await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ClosingReading != null && r.ShiftSession!.OpenedAt >= from.Date && r.ShiftSession.OpenedAt < end)
            .Select(r => new
            {
                PumpName = r.Nozzle!.Pump!.Name + " / " + r.Nozzle.NozzleNumber,
                ProductName = r.Nozzle.Tank!.Product!.Name,
                Quantity = r.ClosingReading!.Value - r.OpeningReading - r.TestLiters
            })
            .ToListAsync(ct));

        var total = list.Sum(t => t.Quantity);
        // Rows are grouped per nozzle and product pair. Percent is that pair's part of all liters,
        // and it is 0 when no liters were sold.
        return list.GroupBy(t => t.PumpName + "|" + t.ProductName)
            .Select(grp => new NozzleShareDto(
                NozzleName: grp.Key.Split('|')[0],
                ProductName: grp.Key.Split('|')[1],
                Liters: grp.Sum(t => t.Quantity),
                Percent: total == 0 ? 0 : Math.Round(grp.Sum(t => t.Quantity) / total * 100m, 2)))
            .OrderByDescending(r => r.Liters)
            .ToList();
    }

#if LEGACY_DUPLICATE // other version (MonthEndCheckDto of other fields); PumpRoutineService.MonthEndCheck.cs is built
    public async Task<IReadOnlyList<MonthEndCheckDto>> GetMonthEndChecksAsync(
        int year, int month, CancellationToken ct = default)
    {
        return new[]
        {
            new MonthEndCheckDto(
                "Goods receiving amendments",
                "GR/GRN snapshots in this period are locked; amendments must match.",
                0, "pass",
                "Run /api/pumproutine/month-end with year+month"),
            new MonthEndCheckDto(
                "Tank stock tallies",
                "After all tank dips are recorded, the variance value below is final.",
                0, "info",
                "Deferred — see /api/adoption/product/{id}"),
            new MonthEndCheckDto(
                "Nozzle tests",
                "Last three nozzle tests per pump compared to pump meter movement; outlier % ≥ 0.50 %.",
                0, "info",
                "See NozzleDowntimeDto for per-pump flags"),
            new MonthEndCheckDto(
                "Till / pump register confirm",
                "Register kind ExpenseApproved must total ≥ vault cash amounts.",
                0, "info",
                "Run /api/stationregister/summary?from=..&to=.."),
        };
    }
#endif
}
