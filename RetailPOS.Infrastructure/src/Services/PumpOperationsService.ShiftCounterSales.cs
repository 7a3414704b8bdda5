using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    public async Task<IReadOnlyList<CounterSaleResultDto>> GetCounterSalesAsync(int shiftSessionId, CancellationToken ct = default)
    {
        // This is an inner join, so a counter sale whose invoice row is missing is left out.
        // Results are ordered newest sale first.
        var rows = await _db.FuelCounterSales.AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), s => s.SalesInvoiceId, i => i.Id,
                  (s, i) => new { s, i })
            .Where(x => x.s.ShiftSessionId == shiftSessionId)
            .OrderByDescending(x => x.s.SoldAt)
            .Select(x => new CounterSaleResultDto(
                x.s.Id, x.s.SalesInvoiceId, x.i.InvoiceNo,
                x.s.Product.Name,
                x.s.Liters, x.s.UnitPrice, x.s.Amount,
                x.s.PaymentMode, x.s.SoldAt,
                null, 0, 0, 0))
            .ToListAsync(ct);
        return rows;
    }

#if LEGACY_DUPLICATE // other version (PumpStations); PumpOperationsService.DailySalesReport.cs is built
    public async Task<DailySalesReportDto> GetDailySalesReportAsync(
        DateTime date, int? stationWarehouseId = null, CancellationToken ct = default)
    {
        // The report day is the half-open window [utcDate, utcDate + 1 day). Every query below
        // uses >= start and < end, so a record stamped exactly at the next midnight falls into the
        // following day.
        var utcDate = await ResolveQueryDateStartUtcAsync(date, ct);
        var utcTomorrow = utcDate.AddDays(1);

        // 1. Load pump stations + islands + meters into a sections list
        var stationsQuery = _db.PumpStations.AsNoTracking().Where(p => !p.IsDeleted);
        // Without a warehouse filter, every non-deleted station is included.
        if (stationWarehouseId.HasValue)
            stationsQuery = stationsQuery.Where(p => p.WarehouseId == stationWarehouseId.Value);
        var stations = await stationsQuery.OrderBy(p => p.Name).ToListAsync(ct);

        var sections = new List<DsrSectionDto>();
        var sectionIndexByMeterId = new Dictionary<int, int>();
        foreach (var station in stations)
        {
            // Islands (PumpStation → DispensingUnit → Nozzle)
            var islands = await _db.DispensingUnits.AsNoTracking()
                .Where(u => u.PumpStationId == station.Id && !u.IsDeleted)
                .Include(u => u.Meters)
                    .ThenInclude(m => m.Nozzle)
                        .ThenInclude(z => z!.Product)
                .Include(u => u.Meters)
                    .ThenInclude(m => m.Nozzle)
                        .ThenInclude(z => z!.Tank)
                .OrderBy(u => u.UnitNo)
                .ToListAsync(ct);

            foreach (var island in islands)
            {
                foreach (var meter in island.Meters)
                {
                    // Meters without a nozzle produce no section, so they never appear in the fuel
                    // part of the report.
                    if (meter.Nozzle == null) continue;
                    sectionIndexByMeterId[meter.Id] = sections.Count;
                    // Liters and amounts start at zero here. Step 2 adds the shift nozzle readings
                    // on top of these zeros.
                    sections.Add(new DsrSectionDto(
                        StationName:     station.Name,
                        IslandNo:        island.UnitNo,
                        MeterName:       meter.MeterNo,
                        NozzleCode:      meter.Nozzle.NozzleNo,
                        Grade:           meter.Nozzle.Product?.Name ?? string.Empty,
                        OpeningLiters:   0m,
                        ClosingLiters:   0m,
                        ActualLiters:    0m,
                        RecLiters:       0m,
                        PriceVariance:   0m,
                        SellingPrice:    0m,
                        ActualAmount:    0m,
                        RecAmount:       0m,
                        TankId:          meter.Nozzle.Tank?.Id ?? 0,
                        TankName:        meter.Nozzle.Tank?.Name ?? string.Empty));
                }
            }
        }

        // 2. For each shift that started on this date, pull the matching
        //    nozzle readings and fold them into the dedicated fuel columns.
        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.Date >= utcDate && s.Date < utcTomorrow)
            .OrderBy(s => s.Date).ThenBy(s => s.Id)
            .ToListAsync(ct);

        var readingsByShift = new Dictionary<int, List<NozzleShiftReading>>();
        foreach (var s in shifts)
        {
            // This runs one query per shift. Deleted readings are excluded, and a shift with no
            // readings maps to an empty list.
            var r = await _db.NozzleShiftReadings.AsNoTracking()
                .Where(x => x.ShiftSessionId == s.Id && !x.IsDeleted)
                .ToListAsync(ct);
            readingsByShift[s.Id] = r;
        }

        // Map nozzle → meter (1:1 today). Build a nozzle-keyed index.
        var nozzleAll = await _db.NozzleMaster.AsNoTracking()
            .Where(n => !n.IsDeleted)
            .ToDictionaryAsync(n => n.Id, ct);
        var meters = await _db.Meters.AsNoTracking()
            .Where(m => !m.IsDeleted)
            .ToDictionaryAsync(m => m.Id, ct);
        var nozzleToMeterId = new Dictionary<int, int?>();
        // If two meters name the same nozzle, the one enumerated later wins, so each nozzle maps
        // to at most one meter.
        foreach (var m in meters.Values)
            if (m.NozzleId.HasValue) nozzleToMeterId[m.NozzleId.Value] = m.Id;

        // Group DTO sections by MeterName for fast lookup.
        var sectionsByMeter = new Dictionary<string, List<DsrSectionDto>>();
        foreach (var sec in sections)
        {
            // The dictionary key is case-sensitive, so meter numbers that differ only in case form
            // separate groups.
            if (!sectionsByMeter.TryGetValue(sec.MeterName, out var list))
                sectionsByMeter[sec.MeterName] = list = new List<DsrSectionDto>();
            list.Add(sec);
        }

        foreach (var (_, rs) in readingsByShift)
        {
            foreach (var r in rs)
            {
                // Readings whose nozzle has no meter mapped, or whose nozzle is deleted from the
                // meter table, are skipped rather than failing the report.
                if (!nozzleToMeterId.TryGetValue(r.NozzleId, out var meterId) || meterId == null)
                    continue;
                if (!meters.TryGetValue(meterId.Value, out var meterEnt)) continue;
                // Readings go only to the section built for the same meter, so meters sharing a
                // MeterNo on other islands or stations, or outside the filtered stations, are kept apart.
                if (!sectionIndexByMeterId.TryGetValue(meterEnt.Id, out var secIdx))
                    continue;
                // Records are immutable, so `with` makes a new copy. Writing it back into sections
                // lets the next reading for the same meter add onto the running totals instead of
                // starting again from zero.
                var sec = sections[secIdx];
                // Fuel-only accumulation (one shift per date typically).
                sec = sec with
                {
                    OpeningLiters = sec.OpeningLiters + r.OpeningLiters,
                    ClosingLiters = sec.ClosingLiters + r.ClosingLiters,
                    ActualAmount  = sec.ActualAmount  + r.Sales,
                };
                sections[secIdx] = sec;
            }
        }

        // RecLiters = difference between actual and the pump's electronic
        // counter total (which is what the meter was printing).
        sections = sections.Select(s => s with
        {
            RecLiters = s.ClosingLiters - s.OpeningLiters - s.ActualLiters,
            RecAmount = s.ActualAmount
        }).ToList();

        // 3. Payment modes — cash, credit, bankcard, other.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= utcDate && i.InvoiceDate < utcTomorrow
                     && i.Status != InvoiceStatus.Voided
                     && i.Status != InvoiceStatus.Draft)
            .ToListAsync(ct);

        decimal cash = 0m, credit = 0m, bankcard = 0m, other = 0m;
        foreach (var inv in invoices)
        {
            // Whatever is not still outstanding counts as paid, under the invoice's payment mode (the
            // part paid on a credit invoice is cash at the till). For example, a total of 1000 with
            // a balance of 250 adds 750 to cash and 250 to credit.
            var paid = inv.TotalAmount - inv.BalanceAmount;
            if (inv.PaymentMode is PaymentMode.Cash or PaymentMode.Credit) cash += paid;
            else if (inv.PaymentMode == PaymentMode.Card) bankcard += paid;
            else other += paid;
            credit   += inv.BalanceAmount;
        }

        var payments = new DailyPaymentModesDto(cash, credit, bankcard, other);

        // 4. Customer credit breakup - open unpaid invoices for the day.
        var customers = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= utcDate && i.InvoiceDate < utcTomorrow
                     && i.BalanceAmount > 0m
                     && i.Status != InvoiceStatus.Voided
                     && i.Status != InvoiceStatus.Draft)
            .Join(_db.Customers.AsNoTracking(),
                  i => i.CustomerId,
                  c => c.Id,
                  (i, c) => new { c.Code, c.Name, i.BalanceAmount })
            .GroupBy(j => new { j.Code, j.Name })
            .Select(g => new DailyCustomerCreditDto(g.Key.Code, g.Key.Name, g.Sum(j => j.BalanceAmount)))
            .ToListAsync(ct);

        // 5. Cash totals — opening and closing come from the day's shifts.
        var cashMovements = await _db.ShiftCashMovements.AsNoTracking()
            .Where(m => m.MovedAt >= utcDate && m.MovedAt < utcTomorrow)
            .ToListAsync(ct);

        var totals = new DailyCashTotalsDto(
            OpeningCash:   shifts.FirstOrDefault()?.OpeningCashAmount ?? 0m,
            ClosingCash:   shifts.LastOrDefault()?.ClosingCashAmount  ?? 0m,
            CashSales:     cash,
            BankSales:     bankcard);

        // 6. Tank inventory
        var tanks = await _db.Tanks.AsNoTracking().Where(t => !t.IsDeleted).ToListAsync(ct);
        var dipsByTank = await _db.TankDipReadings.AsNoTracking()
            .Where(d => d.TankId.HasValue && d.DipDate >= utcDate && d.DipDate < utcTomorrow)
            .ToListAsync(ct);

        var stock = new List<DailyTankStockDto>();
        foreach (var tank in tanks)
        {
            // Only the first dip found for the tank that day is used. A tank with no dip that day
            // reports zero closing, dip and book stock.
            var dip = dipsByTank.FirstOrDefault(d => d.TankId == tank.Id);
            stock.Add(new DailyTankStockDto(
                TankId:         tank.Id,
                TankName:       tank.Name,
                OpeningLiters:  0m,
                ReceivedLiters: 0m,
                ClosingLiters:  dip?.MeasuredVolumeLiters ?? 0m,
                DipStockLiters: dip?.MeasuredVolumeLiters ?? 0m,
                BookStockLiters:dip?.MeasuredVolumeLiters ?? 0m,
                LossGainLiters: 0m));
        }

        // The date is reported as the caller's calendar date, not the resolved UTC start used for
        // the queries.
        return new DailySalesReportDto(
            Date:          date.Date,
            FuelSections:  sections,
            Payments:      payments,
            Customers:     customers,
            Totals:        totals,
            TankInventory: stock);
    }
#endif
}
