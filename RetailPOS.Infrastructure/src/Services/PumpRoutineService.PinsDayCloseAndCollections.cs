using System.Globalization;
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Pump attendant pins, the station journal and day close-out (sign-off).</summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    // ---- pump attendant pins ---------------------------------------------

    /// <summary>Sets, or clears with a blank pin, a user's pad pin.</summary>
    public async Task SetUserPinAsync(int userId, string? pin, CancellationToken ct = default)
    {
        // Nothing is saved for an unknown user.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new KeyNotFoundException($"User {userId} not found.");
        // A cleared PIN makes every later verify return false.
        if (string.IsNullOrWhiteSpace(pin))
            user.QuickPinHash = null;
        else
        {
            // Verify trims too, so " 1234 " and "1234" match the same hash.
            pin = pin.Trim();
            // Checked after trimming. char.IsDigit also accepts non-ASCII decimal digits.
            if (pin.Length is < 4 or > 8 || !pin.All(char.IsDigit))
                throw new InvalidOperationException("The PIN must be 4 to 8 digits.");
            // Each call salts afresh, so the same PIN hashes differently. Compare only through
            // Verify.
            user.QuickPinHash = BCrypt.Net.BCrypt.HashPassword(pin);
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Checks a user's pad pin - false if none is set or it doesn't match.</summary>
    public async Task<bool> VerifyUserPinAsync(int userId, string? pin, CancellationToken ct = default)
    {
        // An inactive or unknown user yields no hash, so verify fails without the PIN being
        // cleared.
        var hash = await _db.Users.AsNoTracking()
            .Where(u => u.Id == userId && u.IsActive)
            .Select(u => u.QuickPinHash)
            .FirstOrDefaultAsync(ct);
        // Returns false before calling Verify when either side is empty.
        return !string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(pin)
            && BCrypt.Net.BCrypt.Verify(pin.Trim(), hash);
    }

    // ---- day close-out ---------------------------------------------------

    /// <summary>A day's pump results - volume, sales, cash against the books - with the sign-off.</summary>
    public async Task<PumpDaySummaryDto> GetDaySummaryAsync(DateTime day, CancellationToken ct = default)
        => (await GetDaySummariesAsync(day, day, ct)).Single();

#if LEGACY_DUPLICATE // other version (Shifts, FuelCreditSales, FuelSlips); PumpRoutineService.DaySummaries.cs builds the day summaries
    /// <summary>Day summaries for a range of days, oldest first - one batch of queries, for the month compliance pack.</summary>
    public async Task<IReadOnlyList<PumpDaySummaryDto>> GetDaySummariesAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var start = from.Date;
        var end = to.Date.AddDays(1);
        // The end is the exclusive day after `to`, so a three-day range gives three entries. If
        // `to` is before `from`, the count is negative and Enumerable.Range throws.
        var days = Enumerable.Range(0, (int)(end - start).TotalDays).Select(i => start.AddDays(i)).ToList();

        // Only shifts that started inside the range are loaded. The per-day filter below then
        // counts a loaded shift again on each later day it spans.
        var shifts = await _db.Shifts.AsNoTracking()
            .Where(s => s.StartedAt >= start && s.StartedAt < end && !s.IsDemo)
            .ToListAsync(ct);
        var approvals = await _db.PumpDayApprovals.AsNoTracking()
            .Where(a => a.BusinessDay >= start && a.BusinessDay < end)
            .ToListAsync(ct);

        var lines = await _db.FuelCreditSales.AsNoTracking()
            .Where(s => s.SoldAt >= start && s.SoldAt < end)
            .Select(s => new { s.SoldAt, Product = s.Product.Name, s.Volume, s.UnitPrice, s.Amount, s.Sale.ShiftId })
            .ToListAsync(ct);
        // IgnoreQueryFilters brings back the soft-deleted slips, which are dated by UpdatedAt, the
        // time of deletion. The unit price falls back to 0 when the quantity is 0 rather than
        // dividing by it.
        var voidQty = await _db.NozzleCreditSales.IgnoreQueryFilters().AsNoTracking()
            .Where(v => v.IsDeleted && v.UpdatedAt >= start && v.UpdatedAt < end)
            .Select(v => new { v.UpdatedAt, Product = v.NozzleReading!.Nozzle.Product.Name, v.Quantity, UnitPrice = v.Quantity > 0 ? v.Amount / v.Quantity : 0 })
            .ToListAsync(ct);
        // Prepaid-only customers and customers with a credit vehicle, merged without duplicates.
        // Only their slips whose sale sits on no shift are taken. The int? cast makes both halves
        // of the Concat the same type as the nullable Sale.CustomerId.
        var creditCash = await _db.Customers.AsNoTracking()
            .Where(c => c.PrepaidOnly).Select(c => (int?)c.Id)
            .Concat(_db.CreditVehicles.AsNoTracking().Select(v => (int?)v.CustomerId))
            .Distinct()
            .SelectMany(cid => _db.FuelSlips.AsNoTracking().Where(s => s.Sale != null && s.Sale.ShiftId == null && s.Sale.CustomerId == cid))
            .Select(s => new { s.Sale!.SaleDate, s.Product.Name, s.Volume, s.Sale!.TotalAmount })
            .ToListAsync(ct);

        // Every calendar day in the range gets an entry, with zeros when nothing happened.
        return days.Select(day =>
        {
            var next = day.AddDays(1);
            // A shift counts on every day it overlaps. An open shift is treated as ending when it
            // started, so it counts only on its start day.
            var dayShifts = shifts.Where(s => s.StartedAt < next && (s.EndedAt ?? s.StartedAt) >= day).ToList();
            var dayLines = lines.Where(l => l.SoldAt >= day && l.SoldAt < next).ToList();
            var dayCash = creditCash.Where(s => s.SaleDate >= day && s.SaleDate < next).ToList();
            var dayVoid = voidQty.Where(v => v.UpdatedAt >= day && v.UpdatedAt < next).ToList();

            decimal liters = dayLines.Sum(l => l.Volume) + dayCash.Sum(c => c.Volume) + dayVoid.Sum(v => v.Quantity);
            decimal money = dayLines.Sum(l => l.Amount) + dayCash.Sum(c => c.TotalAmount) + dayVoid.Sum(v => v.Quantity * v.UnitPrice);
            decimal cash = dayLines.Where(l => l.ShiftId == null).Sum(l => l.Amount) + dayCash.Sum(c => c.TotalAmount);

            // Per day, per product: slips and quantity - cash vs credit from the same list that feeds the amount.
            var cashBreakdown = dayLines.Where(l => l.ShiftId == null)
                .Select(l => new { Name = l.Product, l.Amount })
                .Concat(dayCash.Select(c => new { c.Name, Amount = c.TotalAmount }))
                .GroupBy(l => l.Name)
                .Select(g => new DayProductSaleDto(g.Key, g.Count(), g.Sum(l => l.Amount)))
                .OrderByDescending(g => g.Amount).ToList();
            var creditBreakdown = dayLines.Where(l => l.ShiftId != null)
                .Select(l => new { Name = l.Product, l.Amount })
                .Concat(dayVoid.Select(v => new { Name = v.Product, Amount = v.Quantity * v.UnitPrice }))
                .GroupBy(l => l.Name)
                .Select(g => new DayProductSaleDto(g.Key, g.Count(), g.Sum(l => l.Amount)))
                .OrderByDescending(g => g.Amount).ToList();

            return new PumpDaySummaryDto(
                day, dayShifts.Count,
                dayShifts.Sum(s => s.TotalVariance ?? 0), dayShifts.Any(s => s.TotalVariance != null),
                cash, dayShifts.Sum(s => s.ActualAmount ?? s.ExpectedAmount),
                dayShifts.Count(s => s.EndedAt == null),
                dayShifts.Count(s => s.EndedAt != null && s.SettledAt == null),
                liters, money,
                approvals.FirstOrDefault(a => a.BusinessDay == day)?.ApprovedAt,
                cashBreakdown, creditBreakdown);
        }).ToList();
    }
#endif

    /// <summary>Signs a fully settled day off - one sign-off per day.</summary>
    public async Task ApproveDayAsync(DateTime day, int userId, string? notes, CancellationToken ct = default)
    {
        // The time is stripped so the stored BusinessDay matches the summary's key. Today itself
        // passes; only later days are rejected.
        day = day.Date;
        if (day > DateTime.Today) throw new InvalidOperationException("A day can be signed off only once it has ended.");
        var summary = await GetDaySummaryAsync(day, ct);
        if (summary.IsApproved) throw new InvalidOperationException("This day is already signed off.");
        if (summary.OpenShifts > 0) throw new InvalidOperationException("A shift of this day is still open - close it first.");
        if (summary.UnsettledShifts > 0) throw new InvalidOperationException("A shift of this day is not settled yet - settle it first.");

        // The totals are copied as they stood at sign-off.
        _db.PumpDayApprovals.Add(new PumpDayApproval
        {
            BusinessDay = day,
            ApprovedByUserId = userId,
            ApprovedAt = DateTime.Now,
            LitersSold = summary.LitersSold,
            SalesAmount = summary.SalesAmount,
            CashVariance = summary.CashVariance,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task UnapproveDayAsync(DateTime day, CancellationToken ct = default)
    {
        var approval = await _db.PumpDayApprovals.FirstOrDefaultAsync(a => a.BusinessDay == day.Date, ct)
            ?? throw new InvalidOperationException("This day is not signed off.");
        // The approval is flagged deleted, not removed.
        approval.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    // ---- due items -------------------------------------------------------

#if LEGACY_DUPLICATE // other version (register Item/Machine/Vendor fields); PumpRoutineService.DeliveryQualityAndDueItems.cs is built
    /// <summary>Licences, inspections and service that are due - or already overdue - on the dashboard.</summary>
    public async Task<IReadOnlyList<DueItemDto>> GetDueItemsAsync(int withinDays, CancellationToken ct = default)
    {
        var today = DateTime.Today;
        var cutoff = today.AddDays(withinDays);
        var rows = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.DueDate != null && (e.Kind == "Compliance" || e.Kind == "Maintenance") && e.DueDate <= cutoff.AddDays(30))
            .Select(e => new
            {
                e.Kind, e.Title, e.DueDate,
                Item = e.Item != null ? e.Item.Name : null,
                Nozzle = e.Nozzle != null ? e.Nozzle.Machine.Name + " / " + e.Nozzle.Name : null,
                Fuel = e.Fuel != null ? e.Fuel.Name : null,
                Vendor = e.Vendor != null ? e.Vendor.Name : null,
                Customer = e.Customer != null ? e.Customer.Name : null,
            })
            .ToListAsync(ct);
        // Recurring items report their next occurrence, not the last one.
        var rule = await RecurrenceAsync(ct);
        var list = rows.Select(r =>
        {
            // The first linked name in this order picks the recurrence rule and the label.
            var asset = r.Item is not null ? r.Item
                : r.Nozzle is not null ? r.Nozzle
                : r.Fuel is not null ? r.Fuel
                : r.Vendor is not null ? r.Vendor
                : r.Customer;
            // DueDate and Kind are set here, because the query keeps only dated rows of two kinds.
            var next = AdvanceDue(r.DueDate!.Value, Rule(r.Kind!, asset, rule));
            return new DueItemDto(
                r.Kind!, r.Title, next,
                r.Item ?? r.Nozzle ?? r.Fuel ?? r.Vendor ?? r.Customer ?? "",
                (next.Date - today).Days);
        })
        .Where(d => d.DueDate <= cutoff).ToList();
        // Overdue items have a negative DaysAway and come first.
        return list.OrderBy(d => d.DaysAway).ThenBy(d => d.Title).ToList();
    }
#endif

    // ---- daily safety checklist ------------------------------------------

    private async Task<string[]> SafetyItemsAsync(CancellationToken ct)
    {
        // One item per line. A missing or blank setting gives the default list.
        var raw = await _settings.GetValueAsync(SafetyChecklistSetting, ct);
        return string.IsNullOrWhiteSpace(raw)
            ? ["Earthing points checked", "Fire extinguishers charged and in place", "Sand buckets full",
               "Spill kit ready", "No smoking / mobile signs in place", "Emergency shut-off switch works",
               "Forecourt clean, no spills", "First aid box stocked"]
            : raw.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>The day's safety checklist - every configured item, its result where saved.</summary>
    public async Task<IReadOnlyList<SafetyCheckDto>> GetSafetyChecklistAsync(DateTime day, CancellationToken ct = default)
    {
        var start = day.Date;
        var saved = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "SafetyCheck" && e.EntryDate >= start && e.EntryDate < start.AddDays(1))
            .ToListAsync(ct);
        // The configured checklist, plus any saved item that is no longer in it.
        var items = (await SafetyItemsAsync(ct)).ToList();
        // Contains also sees titles added earlier in this call, so a title saved twice is listed
        // once. Saved answers whose item has left the configured list follow after the configured
        // items.
        items.AddRange(saved.Select(s => s.Title).Where(t => !items.Contains(t)));
        return items.Select(i =>
        {
            var s = saved.FirstOrDefault(x => x.Title == i);
            return new SafetyCheckDto(i, s?.Status ?? "", s?.Notes);
        }).ToList();
    }

    /// <summary>Saves the day's safety checklist - one submission at a time, per item replaced.</summary>
    public async Task SaveSafetyChecklistAsync(DateTime day, IReadOnlyList<SafetyCheckDto> items, int userId, CancellationToken ct = default)
    {
        var start = day.Date;
        // Today and past days are allowed.
        if (start > DateTime.Today) throw new InvalidOperationException("The date can't be in the future.");
        // Tracked on purpose, because these rows are changed below.
        var old = await _db.StationRegisterEntries.Where(e => e.Kind == "SafetyCheck" && e.EntryDate >= start && e.EntryDate < start.AddDays(1)).ToListAsync(ct);
        foreach (var i in items)
        {
            // Matched by title, so a renamed item starts a new row and the old answer stays.
            var existing = old.FirstOrDefault(s => s.Title == i.Item);
            // Items left out of the submission are untouched. A blank status withdraws a saved
            // answer.
            if (string.IsNullOrWhiteSpace(i.Status))
            {
                if (existing is not null) existing.IsDeleted = true;   // no answer - nothing to record
                continue;
            }
            // New rows take the submitting user; an existing row keeps its first user.
            existing ??= _db.StationRegisterEntries.Add(new StationRegisterEntry { Kind = "SafetyCheck", EntryDate = start, Title = i.Item, UserId = userId }).Entity;
            existing.Status = i.Status;
            existing.Notes = string.IsNullOrWhiteSpace(i.Notes) ? null : i.Notes.Trim();
        }
        await _db.SaveChangesAsync(ct);
    }

    // ---- generator fuel (diesel drawn out, not fuel bought) --------------

#if LEGACY_DUPLICATE // other version (InventoryTransactions, FuelMachines); PumpRoutineService.GainLossAndGenerator.cs is built
    /// <summary>The diesel used by the generator each month of a year - issued from the tank.</summary>
    public async Task<IReadOnlyList<GeneratorMonthDto>> GetGeneratorSummaryAsync(int year, CancellationToken ct = default)
    {
        var rows = await _db.InventoryTransactions.AsNoTracking()
            .Where(t => t.TransactionDate.Year == year
                     && t.ReferenceType == nameof(Domain.Enums.VoucherType.Issue)
                     && t.TransactionType == Domain.Enums.InventoryTransactionType.Issue
                     && t.Notes != null && t.Notes.StartsWith("Generator"))
            .Select(t => new { t.TransactionDate.Month, t.Quantity, t.UnitCost, t.Notes })
            .ToListAsync(ct);
        // Each distinct note within a month is its own row. Cost is quantity times unit cost per
        // issue.
        var issues = rows.GroupBy(t => new { t.Month, t.Notes })
            .Select(g => new GeneratorMonthDto(g.Key.Month, g.Sum(x => x.Quantity), g.Sum(x => x.Quantity * x.UnitCost), g.Count(), g.Key.Notes))
            .OrderBy(g => g.Month).ThenBy(g => g.Note).ToList();

        // Servicing cost - maintenance entries against the generator card.
        var servicing = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Maintenance" && e.EntryDate.Year == year
                      && e.Nozzle!.Machine.Name == Domain.Constants.SystemDefaults.GeneratorMachineName)
            .Select(e => new { e.EntryDate.Month, e.Amount })
            .ToListAsync(ct);
        // Servicing comes both from register entries on the generator's nozzles and from the
        // machine's own maintenance records.
        servicing.AddRange(await _db.FuelMachines.AsNoTracking().Where(m => m.Name == Domain.Constants.SystemDefaults.GeneratorMachineName)
            .SelectMany(m => m.MachineMaintenances)
            .Where(m => m.ServiceDate.Year == year)
            .Select(m => new { m.ServiceDate.Month, m.Amount })
            .ToListAsync(ct));
        // Servicing rows carry no quantity or count and follow the sorted issues unsorted. Entries
        // with a zero amount are dropped.
        return issues.Concat(servicing.Where(s => s.Amount > 0).Select(s => new GeneratorMonthDto(s.Month, 0, s.Amount, 0, "Servicing"))).ToList();
    }
#endif

    // ---- nozzle down-days (history) --------------------------------------

#if LEGACY_DUPLICATE // other version (Machine); PumpRoutineService.MonthlyReturnAndNozzles.cs is built
    /// <summary>The nozzles &amp; machines out of service - from their logged servicing.</summary>
    public async Task<IReadOnlyList<NozzleDowntimeDto>> GetNozzleDowntimeAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var f = from.Date;
        var t = to.Date.AddDays(1);
        // Selected by when the downtime began, not by overlap with the range.
        var rows = await _db.FuelMaintenances.AsNoTracking()
            .Where(m => m.OutOfServiceFrom >= f && m.OutOfServiceFrom < t)
            .Select(m => new { m.OutOfServiceFrom, m.OutOfServiceTo, Machine = m.Nozzle!.Machine.Name, Nozzle = m.Nozzle.Name, Comment = m.Comments })
            .ToListAsync(ct);
        rows.AddRange(await _db.MachineMaintenances.AsNoTracking()
            .Where(m => m.OutOfServiceFrom >= f && m.OutOfServiceFrom < t)
            .Select(m => new { m.OutOfServiceFrom, m.OutOfServiceTo, Machine = m.FuelMachine!.Name, Nozzle = "Machine", Comment = m.Comments })
            .ToListAsync(ct));
        // Open downtime runs to the end of today. TimeSpan.Days truncates, so a stop from the 10th
        // at midnight still open on the 12th counts 3 days.
        var open = DateTime.Today.AddDays(1);
        return rows.Select(r => new NozzleDowntimeDto(r.OutOfServiceFrom, r.OutOfServiceTo, r.Machine, r.Nozzle, r.Comment,
            ((r.OutOfServiceTo ?? open) - r.OutOfServiceFrom).Days)).OrderByDescending(r => r.From).ToList();
    }
#endif

    // ---- fixed assets (schedule + month-end entry) -----------------------

#if LEGACY_DUPLICATE // other version (Assets table); PumpRoutineService.DipChartCheckAndAssets.cs reads the asset register entries
    /// <summary>The fixed-asset register - cost, life and the depreciation divided over it.</summary>
    public async Task<IReadOnlyList<AssetDepreciationDto>> GetAssetDepreciationAsync(DateTime asOf, CancellationToken ct = default)
    {
        // Total posted depreciation per asset - one grouped query, not one per row.
        var posted = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.SourceType == Domain.Enums.VoucherType.Depreciation && l.SourceId != null)
            .GroupBy(l => l.SourceId!.Value)
            .Select(g => new { AssetId = g.Key, Total = g.Sum(l => l.DebitAmount) })
            .ToDictionaryAsync(x => x.AssetId, x => x.Total, ct);
        var assets = await _db.Assets.AsNoTracking().OrderBy(a => a.Name).ToListAsync(ct);
        return assets.Select(a =>
        {
            // Cost over life, times 1 for overheads or .25 otherwise. A cost of 12000 over 60
            // months gives 200 or 50. A life of zero or less gives 0.
            decimal monthly = a.UsefulLifeMonths > 0 ? a.Cost / a.UsefulLifeMonths * (a.CostKind == Domain.Enums.AssetCostKind.Overheads ? 1 : .25m) : 0;
            // TryGetValue leaves the total at 0 for an asset with nothing posted.
            posted.TryGetValue(a.Id, out decimal charged);
            decimal book = a.Cost - charged;
            posted.TryGetValue(-a.Id, out decimal marker);     // one marker per asset per month
            return new AssetDepreciationDto(a.Id, a.Name, a.Sku, a.Cost, a.PurchaseDate, a.DepartmentId, a.CostKind, a.UsefulLifeMonths, monthly, book, a.Declassified, marker > 0);
        }).ToList();
    }
#endif

    /// <summary>Posts the month's equipment depreciation - Dr Depreciation expense (5400), Cr Accumulated (1590).</summary>
    /// <returns>1 when the entry is posted, or 0 when there is nothing to depreciate.</returns>
    public async Task<int> PostDepreciationAsync(int year, int month, CancellationToken ct = default)
    {
        // The last day of the month; month 2 of a leap year gives the 29th.
        var monthEnd = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
        // The period must be open before anything is checked or added.
        await _db.EnsurePeriodOpenAsync(monthEnd, ct);
        // The voucher number is the only guard against posting a month twice. It holds a
        // four-digit year and a two-digit month.
        string voucher = $"DEP-{year:D4}{month:D2}";
        if (await _db.JournalEntries.AnyAsync(j => j.VoucherNo == voucher, ct))
            throw new InvalidOperationException("Depreciation for that month is already posted.");

        decimal total = 0;
        // Assets bought in or after the month are left out, as the schedule charges from the month
        // after purchase. Each charge is capped at the remaining book value, so a book value of 30
        // against a monthly 50 adds only 30.
        foreach (var a in await GetAssetDepreciationAsync(monthEnd.AddMonths(-1), ct))
            if (a.Bought < new DateTime(year, month, 1) && a.BookValue > 0)
                total += Math.Min(a.MonthlyDepreciation, a.BookValue);   // never through zero
        // No voucher is written on a zero total, so the month can still be posted later.
        if (total <= 0) return 0;

        var expense = await _db.GetSystemAccountAsync("5400", ct);
        var accDep = await _db.GetSystemAccountAsync("1590", ct);
        // One entry holds a single debit and a single credit for the whole total.
        _db.JournalEntries.Add(new JournalEntry { VoucherNo = voucher, VoucherType = VoucherType.Journal, EntryDate = monthEnd, ReferenceNo = voucher, Description = $"Depreciation {monthEnd:MMM yyyy}",
            Lines = [ new JournalEntryLine { AccountId = expense.Id, DebitAmount = total }, new JournalEntryLine { AccountId = accDep.Id, CreditAmount = total } ] });
        await _db.SaveChangesAsync(ct);
        return 1;
    }

    // ---- CCTV overnight check (history) ----------------------------------

#if LEGACY_DUPLICATE // shorter version; PumpRoutineService.CctvChecks.cs is built
    /// <summary>The overnight CCTV checks - chip in, battery charging, clock set - for a date range.</summary>
    public async Task<IReadOnlyList<CctvCheckDto>> GetCctvChecksAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var start = from.Date;
        var end = to.Date.AddDays(1);
        var rows = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "CctvCheck" && e.EntryDate >= start && e.EntryDate < end)
            .OrderByDescending(e => e.EntryDate)
            .Select(e => new { e.EntryDate, e.ChipInserted, e.Battery, e.ClockCorrect, e.Notes, UserName = e.User != null ? e.User.Username : null })
            .ToListAsync(ct);
        return rows.Select(r => new CctvCheckDto(r.EntryDate, r.ChipInserted == true, r.Battery == true, r.ClockCorrect == true, r.Notes, r.UserName)).ToList();
    }
#endif

    // ---- customer collections --------------------------------------------

    private ICustomerService Customers => _customers ?? throw new InvalidOperationException("Customers are not available.");

    /// <summary>Every customer on a fleet vehicle - the credit book minus the plain account customers.</summary>
    private IQueryable<int> FleetCustomerIds() => _db.CreditVehicles.AsNoTracking().Select(v => v.CustomerId).Distinct();

    /// <summary>Outstanding per fleet customer, biggest first - balance, unsettled slips, ageing.</summary>
    public async Task<IReadOnlyList<FleetCollectionDto>> GetFleetCollectionsAsync(CancellationToken ct = default)
    {
        var ids = await FleetCustomerIds().ToListAsync(ct);
        var customers = await _db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).OrderBy(c => c.Name).ToListAsync(ct);
        // Only a positive whole number is used; anything else gives 30.
        var days = int.TryParse(await _settings.GetValueAsync("FuelStation.FleetOverdueDays", ct), out int od) && od > 0 ? od : 30;

        var result = new List<FleetCollectionDto>();
        foreach (var c in customers)
        {
            decimal balance = await Customers.GetCurrentBalanceAsync(c.Id, ct);
            // Unissued slips - not on the account ledger yet, so they sit on top of it for the till.
            decimal unsettled = await _db.NozzleCreditSales.AsNoTracking()
                .Where(s => s.CreditVehicle!.CustomerId == c.Id && s.SalesInvoiceId == null)
                .SumAsync(s => (decimal?)s.Amount, ct) ?? 0;

            var (cur, d60, d90, over) = await AgeingAsync(c.Id, c.OpeningBalance, balance, ct);
            decimal overdue = await FuelStationService.OverdueAmountAsync(_db, Customers, c.Id, days, ct);
            // Stored in the invariant "s" format, and read back the same way. A missing or
            // unreadable value gives null.
            DateTime? sent = DateTime.TryParse(await _settings.GetValueAsync(ReminderSentPrefix + c.Id, ct),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var s) ? s : null;

            result.Add(new FleetCollectionDto(c.Id, c.Name, c.Phone, balance, unsettled, cur, d60, d90, over, overdue,
                c.CreditLimit, c.PrepaidOnly, c.PrepaidOnly ? -balance - unsettled : null, sent));
        }
        // Overdue first, then balance, both largest first.
        return result.OrderByDescending(r => r.Overdue).ThenByDescending(r => r.Balance).ToList();
    }

    /// <summary>Splits what a customer owes across the ageing buckets, oldest month first.</summary>
    private async Task<(decimal Current, decimal D31_60, decimal D61_90, decimal D90)> AgeingAsync(int customerId, decimal opening, decimal balance, CancellationToken ct)
    {
        // Walk back through the months - each one's balance changes by the sales and the payments.
        decimal today = balance;
        // Starts at the first of the current month.
        DateTime cursor = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Charges (credit slips) and settlements (customer receipts), netted per month.
        var charges = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.CreditVehicle!.CustomerId == customerId)
            .Select(s => new { SoldAt = s.SlipDate, s.Amount }).ToListAsync(ct);
        var payments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId)
            .Select(p => new { EntryDate = p.PaymentDate, CreditAmount = p.Amount }).ToListAsync(ct);
        // Sales and receipts are netted into one row per calendar month.
        var monthly = charges.GroupBy(s => new DateTime(s.SoldAt.Year, s.SoldAt.Month, 1)).Select(g => new
        {
            Month = g.Key, Delta = g.Sum(s => (decimal?)s.Amount) ?? 0
        })
        .Concat(payments.GroupBy(p => new DateTime(p.EntryDate.Year, p.EntryDate.Month, 1)).Select(g => new
        {
            Month = g.Key, Delta = -(g.Sum(p => (decimal?)p.CreditAmount) ?? 0)
        }))
        .GroupBy(x => x.Month).Select(g => new
        {
            Month = g.Key, Sales = g.Where(x => x.Delta > 0).Sum(x => x.Delta), Payments = -g.Where(x => x.Delta < 0).Sum(x => x.Delta),
        })
        .Where(x => x.Month >= new DateTime(cursor.Year, cursor.Month, 1).AddMonths(-13) && x.Month <= cursor)
        .OrderByDescending(x => x.Month).ToList();
        var pay = monthly.Select(x => (x.Month, x.Payments)).ToList();
        var sales = monthly.Select(x => (x.Month, x.Sales)).ToList();

        decimal cur = 0, d60 = 0, d90 = 0, over = 0;
        // At most 14 months are walked, stopping once nothing is left owing.
        for (int i = 0; i < 14 && today > 0; i++)
        {
            int month = cursor.Year * 12 + cursor.Month;
            decimal received = pay.Where(p => p.Month.Year * 12 + p.Month.Month == month).Sum(p => p.Payments);
            today += received;
            decimal remaining = today;
            decimal charged = sales.Where(p => p.Month.Year * 12 + p.Month.Month == month).Sum(p => p.Sales);
            decimal part = Math.Min(remaining, charged);
            remaining -= part;
            if (i == 0) cur += part;
            else if (i == 1) d60 += part;
            else if (i == 2) d90 += part;
            else over += part;
            // What is left once this month's sales are taken off is what the month opened at, and
            // it is aged against the older months.
            today = Math.Max(remaining, 0);
            cursor = cursor.AddMonths(-1);
        }
        over += today;   // any residue older than a year
        return (cur, d60, d90, over);
    }

    /// <summary>Marks a customer prepaid-only (or clears it).</summary>
    public async Task SetPrepaidOnlyAsync(int customerId, bool prepaidOnly, CancellationToken ct = default)
    {
        var c = await _db.Customers.FirstOrDefaultAsync(x => x.Id == customerId, ct) ?? throw new KeyNotFoundException($"Customer {customerId} not found.");
        c.PrepaidOnly = prepaidOnly;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>One customer's statement text - balance, unbilled slips, overdue and deposit left.</summary>
    private async Task<string> StatementTextAsync(FleetCollectionDto c, CancellationToken ct)
    {
        // Without a shop name the statement ends with no sign-off.
        string shop = await _settings.GetValueAsync("General.ShopName", ct) ?? "";
        var sb = new System.Text.StringBuilder();
        sb.Append($"Dear {c.Name}, your fuel account balance is {c.Balance:N2}");
        if (c.UnsettledSlips > 0) sb.Append($" (+{c.UnsettledSlips:N2} slips not billed yet)");
        sb.Append('.');
        if (c.Overdue > 0) sb.Append($" {c.Overdue:N2} is overdue - please pay.");
        if (c.PrepaidOnly) sb.Append($" Prepaid deposit left: {c.DepositLeft:N2}.");
        if (!string.IsNullOrWhiteSpace(shop)) sb.Append(" - ").Append(shop);
        return sb.ToString();
    }

    /// <summary>Sends the statement (balance, overdue, deposit left) to each of the given customers that has a phone number, and marks when it was sent.</summary>
    public async Task<int> SendFleetStatementsAsync(IReadOnlyList<int> customerIds, CancellationToken ct = default)
    {
        // Throws before any statement is built when WhatsApp is not set up.
        if (_whatsApp is null) throw new InvalidOperationException("WhatsApp is not set up.");
        int sent = 0;
        var list = await GetFleetCollectionsAsync(ct);
        // Ids that are not fleet customers are skipped. A repeated id still sends once.
        foreach (var c in list.Where(c => customerIds.Contains(c.CustomerId)))
        {
            if (string.IsNullOrWhiteSpace(c.Phone)) continue;
            string statement = await StatementTextAsync(c, ct);
            // A null result counts as not sent, so the count and the timestamp stay unchanged.
            if (await _whatsApp.SendTextMessageAsync(c.Phone, statement, ct) is null) continue;   // not sent - left unmarked
            // Each mark is saved right after its send, so an exception later leaves the earlier
            // marks in place.
            await _settings.SetValueAsync(ReminderSentPrefix + c.CustomerId, DateTime.Now.ToString("s", CultureInfo.InvariantCulture), ct);
            sent++;
        }
        return sent;
    }
}
