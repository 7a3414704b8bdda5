/*
 * Gathers reporting and maintenance operations for a fuel station: sales mix, shop stock value,
 * staff performance, the asset register and its depreciation, password change, pump-to-tank
 * mapping import, the business-day book with its sign-off, and generator figures. Most methods
 * read narrow projections through ApplicationDbContext with AsNoTracking, load them into memory,
 * and do the grouping and summing in LINQ-to-objects. Ranges that take a from/to pair cover the
 * whole of the last day, using to.Date plus one day as an exclusive upper bound.
 * SignBusinessDayAsync saves an approval and then calls GetDayBookAsync for that single day to
 * return its refreshed row.
 */
using System.Text.Json;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces.Repositories;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    private readonly IAccountRepository _accounts;
    private readonly IBankAccountRepository _bank;
    private readonly ISaleRepository _sales;
    private readonly IStockService _stock;
    private readonly ICustomerRepository _customers;
    private readonly ISupplierRepository _suppliers;
    private readonly ApplicationDbContext _db;
    private readonly ISettingsRepository _settings;
    private readonly ISalesReportService _report;
    private readonly IUserRepository _users;
    private readonly IWarehouseRepository _warehouses;
    

    public PumpRoutineService(
        IAccountRepository accounts,
        IBankAccountRepository bank,
        ISaleRepository sales,
        IStockService stock,
        ICustomerRepository customers,
        ISupplierRepository suppliers,
        ApplicationDbContext db,
        ISettingsRepository settings,
        ISalesReportService report,
        IUserRepository users,
        IWarehouseRepository warehouses)
    {
        _accounts = accounts;
        _bank = bank;
        _sales = sales;
        _stock = stock;
        _customers = customers;
        _suppliers = suppliers;
        _db = db;
        _settings = settings;
        _report = report;
        _users = users;
        _warehouses = warehouses;
    }

    /// <summary>
    /// Sums each sale line's net amount by product category for invoices dated from from.Date to
    /// the end of to's day, then expresses each category as a share of the overall total.
    /// </summary>
    public async Task<SalesMixDto> GetSalesMixAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        // With to = 10 March, end is 11 March 00:00, so an invoice at 23:59 on 10 March still
        // counts.
        var end = to.Date.AddDays(1);

        // Products with an OilType are the fuel products; their ids are fetched first so the
        // sale-item query can test membership with Contains.
        var fuel = await _db.Products.AsNoTracking()
            .Where(p => p.OilType != null)
            .Select(p => p.Id)
            .ToListAsync(ct);

        // Category checks run in order: fuel, then OilId, then ProductTypeId, otherwise
        // Lubricants, so each line lands in exactly one category.
        var lines = await _db.SaleItems.AsNoTracking()
            .Where(i => i.Sale.InvoiceDate >= from.Date && i.Sale.InvoiceDate < end)
            .Select(i => new
            {
                i.LineTotal,
                i.Refunded,
                Category = fuel.Contains(i.ProductId) ? "Fuel"
                    : i.Product.OilId != null ? "Oil"
                    : i.Product.ProductTypeId != null ? "Parts"
                    : "Lubricants",
            })
            .ToListAsync(ct);

        var by = new Dictionary<string, decimal>();
        foreach (var x in lines)
        {
            var net = x.LineTotal - x.Refunded;
            // Lines that are fully refunded add nothing and are skipped, so they never create an
            // empty category.
            if (net == 0) continue;
            by[x.Category] = by.GetValueOrDefault(x.Category) + net;
        }

        // With Fuel 750 and Oil 250 the total is 1000, giving 75.0% and 25.0%; if the total is
        // zero or negative, every percentage is 0.
        decimal total = by.Values.Sum();
        var rows = by
            .OrderByDescending(b => b.Value)
            .Select(b => new SalesMixDto(
                b.Key,
                Math.Round(b.Value, 2),
                total > 0 ? Math.Round(b.Value / total * 100, 1) : 0))
            .ToList();

        return new SalesMixDto(rows, Math.Round(total, 2));
    }

    /// <summary>
    /// Lists active, stocked, non-deleted non-fuel products, ordered by name, with the quantity on
    /// hand and its value at cost.
    /// </summary>
    public async Task<IReadOnlyList<ShopProductDto>> GetShopProductsAsync(
        CancellationToken ct)
    {
        var fuel = await _db.Products.AsNoTracking()
            .Where(p => p.OilType != null)
            .Select(p => p.Id)
            .ToListAsync(ct);

        var products = await _db.Products.AsNoTracking()
            .Where(p => p.DeletedAt == null
                && p.StatusId == (int)ProductStatus.Active
                && p.Type == ProductType.Stocked
                && !fuel.Contains(p.Id))
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.SalePrice,
                p.CostPrice,
                p.BaseUnitId,
                p.MinStock,
                Category = p.OilType != null ? "Engine Oil"
                    : p.OilId != null ? "Oil"
                    : p.ProductTypeId != null ? "Spare Parts"
                    : "Lubricants",
            })
            .ToListAsync(ct);

        var ids = products.Select(p => p.Id).ToList();
        // Quantity on hand is the sum of Amount over all of a product's stock transactions,
        // grouped in the database; a product with no transactions is absent from the dictionary,
        // and GetValueOrDefault gives it 0.
        var stock = await _db.StockTransactions.AsNoTracking()
            .Where(e => ids.Contains(e.ProductId))
            .GroupBy(e => e.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(e => e.Amount) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);

        // Stock value is quantity times cost price, rounded to 2 places; for example, 12 units at
        // 3.455 give 41.46.
        return products
            .Select(p => new ShopProductDto(
                p.Id,
                p.Name,
                p.Category,
                p.SalePrice,
                stock.GetValueOrDefault(p.Id),
                Math.Round(stock.GetValueOrDefault(p.Id) * p.CostPrice, 2),
                p.BaseUnitId))
            .ToList();
    }

    /// <summary>
    /// Builds one row per active user, covering shifts opened, meter litres and value, cash sales,
    /// cash collections, and attendance within the range.
    /// </summary>
    public async Task<StaffPerformanceDto> GetStaffPerformanceAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        var end = to.Date.AddDays(1);

        // Only users returned by GetActiveAsync get a row, so activity recorded against other
        // users is not reported.
        var staff = await _users.GetActiveAsync(ct);

        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt >= from.Date && s.OpenedAt < end)
            .Select(s => new { s.Id, s.UserId })
            .ToListAsync(ct);

        var readings = await _db.MeterReadings.AsNoTracking()
            .Where(r => r.ReadingDate >= from.Date && r.ReadingDate < end)
            .Select(r => new { r.UserId, r.Liters, r.Value })
            .ToListAsync(ct);

        var cash = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.EntryDate >= from.Date && e.EntryDate < end)
            .Select(e => new { e.UserId, e.Kind, e.Amount })
            .ToListAsync(ct);

        // Attendance entries with status Present or Late count as attended, and Absent is counted
        // separately; any other status counts in neither column.
        var att = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Attendance" && e.EntryDate >= from.Date && e.EntryDate < end)
            .Select(e => new { e.UserId, e.Status })
            .ToListAsync(ct);

        // Each user's figures come from filtering the full in-memory lists again, so the work
        // grows with users times records; rows are sorted by litres, highest first.
        var rows = staff
            .Select(u => new StaffPerformanceDto(
                u.Id,
                u.FullName,
                shifts.Count(s => s.UserId == u.Id),
                readings.Where(r => r.UserId == u.Id).Sum(r => r.Liters),
                Math.Round(readings.Where(r => r.UserId == u.Id).Sum(r => r.Value), 2),
                cash.Where(c => c.UserId == u.Id && c.Kind == AttendantCashEntryKind.Sale).Sum(c => c.Amount),
                cash.Where(c => c.UserId == u.Id && c.Kind == AttendantCashEntryKind.Collection).Sum(c => c.Amount),
                att.Count(a => a.UserId == u.Id && (a.Status == "Present" || a.Status == "Late")),
                att.Count(a => a.UserId == u.Id && a.Status == "Absent")))
            .OrderByDescending(r => r.Liters)
            .ToList();

        return new StaffPerformanceDto(rows);
    }

    public async Task<AssetRegisterDto> GetAssetRegisterAsync(CancellationToken ct)
    {
        // All Asset entries are loaded and sorted by entry date in memory; the total is their
        // summed amount rounded to 2 places, alongside the count.
        var rows = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Asset")
            .ToListAsync(ct);
        var assets = rows.OrderBy(a => a.EntryDate).ToList();

        return new AssetRegisterDto(assets, Math.Round(assets.Sum(a => a.Amount), 2), assets.Count);
    }

    /// <summary>
    /// Straight-line, lump from purchase date — the same method the year-end
    /// uses to book the charge, so the schedule agrees with the postings.
    /// </summary>
    public async Task<IReadOnlyList<AssetDepreciationDto>> GetAssetScheduleAsync(
        DateTime asOf, CancellationToken ct)
    {
        var assets = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Asset")
            .OrderBy(a => a.EntryDate)
            .ToListAsync(ct);

        return assets.Select(a =>
        {
            // Quantity is read as the useful life in years, falling back to 5 when it is zero or
            // negative.
            decimal life = a.Quantity > 0 ? a.Quantity : 5;
            // An amount of 6000 over a 5-year life gives 6000 / 60 = 100.00 per month.
            decimal month = Math.Round(a.Amount / (life * 12), 2);

            // Counts whole calendar months and ignores the day of the month: an entry on 15 Jan
            // 2023 with asOf 3 Mar 2024 gives 12 + 2 = 14 months; an asOf before the purchase
            // gives 0.
            int months = Math.Max(0,
                (asOf.Year - a.EntryDate.Year) * 12 + asOf.Month - a.EntryDate.Month);
            // The charge is capped at cost, so the remaining value never goes below zero; for
            // example, 1000 over 3 years rounds to 27.78 a month, and 36 months would be 1000.08,
            // capped at 1000.
            decimal charged = Math.Min(a.Amount, month * months);

            return new AssetDepreciationDto(
                a.Id, a.Title, a.RefNo, a.EntryDate, a.Amount, life, month,
                charged, a.Amount - charged);
        }).ToList();
    }

    /// <summary>
    /// Returns false when the user is not found or the current password does not match the stored
    /// BCrypt hash; otherwise it stores a new hash and saves.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(
        int userId, string currentPassword, string newPassword, CancellationToken ct)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null) return false;

        // Verify the current one first — a stolen session cannot lock its own
        // owner out by changing the password.
        if (!BCrypt.Net.BCrypt.Verify(currentPassword, user.PasswordHash)) return false;

        // BCrypt.HashPassword generates a fresh salt, so the same password hashed twice produces
        // different hashes.
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Reads CSV lines of pump, nozzle, tank and points each matched nozzle at that tank, returning
    /// how many nozzles were changed.
    /// </summary>
    public async Task<int> ImportMeterMapAsync(byte[] csv, CancellationToken ct)
    {
        // Tanks, nozzles and pumps are loaded once without tracking, and every line is matched
        // against these lists in memory.
        var tanks = await _db.Tanks.AsNoTracking()
            .Select(t => new { t.Id, t.Code, t.Name })
            .ToListAsync(ct);
        var nozzles = await _db.PumpNozzles.AsNoTracking()
            .Select(n => new { n.Id, n.PumpId, n.NozzleNumber, n.TankId, n.ProductId })
            .ToListAsync(ct);
        var pumps = await _db.Pumps.AsNoTracking()
            .Select(p => new { p.Id, p.Code })
            .ToListAsync(ct);

        var text = System.Text.Encoding.UTF8.GetString(csv);
        int changed = 0;

        // Splitting on '\n' and then trimming also removes a trailing '\r', so files with CRLF
        // line endings parse the same way.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;

            var parts = line.Split(',').Select(s => s.Trim()).ToArray();
            // Lines with fewer than three fields are skipped, and any extra fields are ignored.
            if (parts.Length < 3) continue;

            // A value made only of digits is matched as an id, and anything else is matched
            // case-insensitively against the code; for example, "3" finds Id 3 and "p3" finds code
            // P3.
            int? pumpId = parts[0].Length > 0 && parts[0].All(char.IsDigit)
                ? pumps.FirstOrDefault(p => p.Id == int.Parse(parts[0]))?.Id
                : pumps.FirstOrDefault(p => p.Code.Equals(parts[0], StringComparison.OrdinalIgnoreCase))?.Id;
            if (pumpId is null) continue;

            // The nozzle number is compared as text, case-insensitively, and only among the
            // nozzles of the matched pump.
            var nozzle = nozzles.FirstOrDefault(n =>
                n.PumpId == pumpId &&
                n.NozzleNumber.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
            if (nozzle is null) continue;

            var tank = parts[2].Length > 0 && parts[2].All(char.IsDigit)
                ? tanks.FirstOrDefault(t => t.Id == int.Parse(parts[2]))
                : tanks.FirstOrDefault(t =>
                    t.Code.Equals(parts[2], StringComparison.OrdinalIgnoreCase));
            if (tank is null) continue;

            int tankId = tank.Id;
            // A nozzle already on that tank is not counted. The comparison uses the snapshot
            // loaded earlier, so two lines for the same nozzle with different tanks both count,
            // and the last one wins.
            if (nozzle.TankId == tankId) continue;

            // The snapshot is untracked and cannot be saved, so the tracked entity is loaded by
            // key before it is changed.
            var entity = await _db.PumpNozzles.FindAsync(new object[] { nozzle.Id }, ct);
            entity!.TankId = tankId;
            changed++;
        }

        // One SaveChangesAsync at the end writes every change together; unmatched lines are
        // skipped silently and are not reported.
        await _db.SaveChangesAsync(ct);
        return changed;
    }

    public async Task<IReadOnlyList<PumpDayDto>> GetDayBookAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        var start = from.Date;
        var end = to.Date.AddDays(1);

        // The business-day start hour comes from settings and defaults to 4 when it is missing or
        // not a number.
        var hour = int.TryParse(
            await _settings.GetAsync("Pump.BusinessDayHour", ct), out var h) ? h : 4;
        // The approved-by user and the approver id list are read once and passed unchanged to
        // BusinessDayApprover.IsAccountable for each day's flag.
        var by = BusinessDayApprover.AccountableUserId(
            await _settings.GetAsync(SettingsKeys.BusinessDayApprovedByUserId, ct));
        var approverIds = (await _settings.GetIdsAsync(SettingsKeys.BusinessDayApproverUserIds, ct)).ToList();

        // Widen by a day each side: a shift opened late keeps the day of its
        // opening, so the edges of the range can belong to the days on either
        // side of it. Properties cannot be translated — group after.
        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt >= start.AddDays(-1) && s.OpenedAt < end.AddDays(1))
            .Select(s => new { s.Id, s.OpenedAt, s.Status,
                s.OpeningCash, s.ClosingCash })
            .ToListAsync(ct);

        // Approvals are fetched only for calendar days inside the requested range, matching the
        // days the loop below produces.
        var approvals = await _db.PumpDayApprovals.AsNoTracking()
            .Where(a => a.BusinessDay >= from.Date && a.BusinessDay <= to.Date)
            .ToListAsync(ct);

        var ids = shifts
            .Select(s => s.Id).ToList();
        var readings = await _db.MeterReadings.AsNoTracking()
            .Where(r => r.ShiftSessionId != null && ids.Contains(r.ShiftSessionId.Value))
            .Select(r => new { ShiftSessionId = r.ShiftSessionId!.Value, r.Value, r.ClosingValue, r.Liters, r.NozzleId })
            .ToListAsync(ct);
        var expenses = await _db.ShiftExpenses.AsNoTracking()
            .Where(s => ids.Contains(s.ShiftId))
            .Select(s => new { s.ShiftId, s.Amount })
            .ToListAsync(ct);

        var days = new List<PumpDayDto>();
        // Walks each calendar day in the range; a day with no shift assigned to it produces no
        // row.
        for (DateTime d = start; d < end; d = d.AddDays(1))
        {
            var day = d;
            var dayShifts = shifts
                .Where(s => PumpBusinessDay.Of(s.OpenedAt, hour) == day)
                .ToList();
            if (dayShifts.Count == 0) continue;

            var dayIds = dayShifts.Select(s => s.Id).ToHashSet();
            var rds = readings.Where(r => dayIds.Contains(r.ShiftSessionId)).ToList();
            var exs = expenses.Where(s => dayIds.Contains(s.ShiftId)).ToList();

            // If several approvals exist for a day, only the first one found is used.
            var ok = approvals.FirstOrDefault(a => a.BusinessDay == day);

            // Opening and closing cash that is null counts as zero in the day totals.
            days.Add(new PumpDayDto(
                day,
                dayShifts.Count,
                dayShifts.Sum(s => s.OpeningCash ?? 0m),
                rds.Sum(r => r.Liters),
                Math.Round(rds.Sum(r => r.Value), 2),
                exs.Sum(s => s.Amount),
                dayShifts.Sum(s => s.ClosingCash ?? 0m),
                ok?.UserId,
                BusinessDayApprover.IsAccountable(ok?.UserId, by, approverIds)));
        }

        // Latest first — the unsigned days at the top are what someone has
        // to deal with.
        return days.OrderByDescending(d => d.Day).ToList();
    }

    public async Task<PumpDayDto?> SignBusinessDayAsync(
        int userId, DateTime day, CancellationToken ct)
    {
        // An existing approval is left alone — this endpoint signs a day, it
        // does not overwrite one. Re-approving after a change would need to
        // know WHICH of its numbers the reader approved.
        var existing = await _db.PumpDayApprovals.AsNoTracking()
            .FirstOrDefaultAsync(a => a.BusinessDay == day.Date, ct);
        // Returns null when the day is already approved, and nothing is written.
        if (existing is not null) return null;

        _db.PumpDayApprovals.Add(new PumpDayApproval
        {
            BusinessDay = day.Date,
            UserId = userId,
        });
        // The approval is saved before the day book is rebuilt, so the returned row already shows
        // the signer.
        await _db.SaveChangesAsync(ct);

        var from = day.Date;
        // Setting to to the last tick of the day keeps to.Date equal to from, so GetDayBookAsync
        // covers exactly this one day.
        var to = from.AddDays(1).AddTicks(-1);

        var days = await GetDayBookAsync(from, to, ct);
        // Returns null if the day has no shifts, even though the approval has already been saved.
        return days.FirstOrDefault(d => d.Day == from);
    }

    /// <summary>
    /// Generator kWh bought, month by month — the consumption a cost is
    /// charged against.
    /// </summary>
    public async Task<IReadOnlyList<GeneratorMonthDto>> GetGeneratorMonthsAsync(
        int year, CancellationToken ct)
    {
        // The window runs from 1 January of the year up to, but not including, 1 January of the
        // next year.
        var start = new DateTime(year, 1, 1);

        // Groups that year's entries of Kind "Asset" by month, summing Quantity and Amount for
        // each month.
        var rows = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Asset" && e.EntryDate >= start && e.EntryDate < start.AddYears(1))
            .Select(e => new { Month = e.EntryDate.Month, e.Quantity, e.Amount })
            .ToListAsync(ct);

        return rows
            .GroupBy(r => r.Month)
            .Select(g =>
            {
                decimal qty = g.Sum(r => r.Quantity);
                decimal amt = g.Sum(r => r.Amount);
                // Unit cost is amount divided by quantity, so 12000 over 500 gives 24.00, and a
                // zero quantity gives 0; months without entries have no row, and rows are not
                // sorted by month.
                return new GeneratorMonthDto(
                    year, g.Key, qty, amt,
                    qty > 0 ? Math.Round(amt / qty, 2) : 0,
                    g.Count());
            })
            .ToList();
    }

    /// <summary>
    /// What the generator burned in the period: bought kWh, less what was
    /// still in the tank (that diesel has been paid for but not burned),
    /// plus the litres in the tank now that were paid for earlier.
    /// </summary>
    public async Task<decimal> GetGeneratorKilowattsAsync(
        DateTime from, DateTime to, CancellationToken ct)
    {
        var start = from.Date;
        var end = to.Date.AddDays(1);

        // Uses the first tank flagged as the generator tank and returns 0 when there is none.
        var tank = await _db.Tanks.AsNoTracking()
            .Where(t => t.IsGeneratorTank)
            .Select(t => new { t.Id })
            .FirstOrDefaultAsync(ct);
        if (tank is null)
            return 0;

        // Loads every stock movement for that tank up to the end of the range, so movements before
        // the range also feed the opening figure.
        var da = await _db.StockTransactions.AsNoTracking()
            .Where(e => e.TankId == tank.Id && e.TransactionDate < end)
            .OrderBy(e => e.TransactionDate)
            .Select(e => new { e.TransactionDate, e.Quantity })
            .ToListAsync(ct);

        decimal inRange = 0m, before = 0m, after = 0m;
        foreach (var e in da)
        {
            // Movements dated before from.Date build the opening quantity, and those from
            // from.Date up to the end of the range are counted as in-range.
            if (e.TransactionDate < start) before += e.Quantity;
            else if (e.TransactionDate < end) inRange += e.Quantity;
            else after += e.Quantity;
        }

        // Litres bought in the range, minus litres still in the tank now
        // (paid for, not burned), plus litres in the tank at the start
        // (burned now, paid for earlier).
        return Math.Max(0m, inRange - after + before);
    }
}
