/*
 * Implements station-supervisor operations on the shared database context. It saves a seven-day
 * shift roster as register entries and posts monthly salary journals with optional deductions. It
 * also computes a 15 °C volume correction factor, stores receipt unload checklists, raises fuel
 * purchase orders, moves fuel between tanks, builds dip charts from tank dimensions and reads
 * register entries back. The salary and transfer paths wrap several saves in one database
 * transaction, so an exception undoes the partial work. Purchase orders and stock movements go
 * through _orders and _stock, and each is null-checked before it is used.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Pump-supervisor routines: the weekly staff roster, attendant pay (wages less the
/// deductions ticked, with approved staff advances and loans recovered from pay), fuel
/// receipt quality (the 15 °C volume correction), fuel orders, tank transfers, dip charts
/// and the station registers.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    // ---------------------------------------------------------------------------- roster

    public async Task SaveRosterAsync(DateTime weekStart, IReadOnlyList<RosterRowDto> rows, CancellationToken ct = default)
    {
        // The week is the date part of weekStart plus six days. Every roster entry in that window
        // is loaded once, so each day cell is matched in memory rather than queried separately.
        var start = weekStart.Date;
        var existing = await _db.StationRegisterEntries
            .Where(e => e.Kind == "Roster" && e.EntryDate >= start && e.EntryDate < start.AddDays(7))
            .ToListAsync(ct);

        foreach (var row in rows)
        {
            for (var d = 0; d < 7; d++)
            {
                // ElementAtOrDefault gives null when a row has fewer than seven cells, so missing
                // trailing days behave like blank ones.
                var title = row.Days.ElementAtOrDefault(d)?.Trim();
                // A cell matches by user and calendar day; for example, d = 3 matches the entry
                // dated three days after start.
                var existingDay = existing.FirstOrDefault(x => x.UserId == row.UserId && x.EntryDate.Date == start.AddDays(d));
                // A blank cell with no stored shift does nothing. One with a stored shift flags
                // that entry as deleted instead of removing it.
                if (string.IsNullOrEmpty(title))
                {
                    if (existingDay != null) existingDay.IsDeleted = true;   // blank clears the shift
                    continue;
                }
                if (existingDay == null)
                {
                    existingDay = new StationRegisterEntry
                    {
                        Kind = "Roster",
                        EntryDate = start.AddDays(d),
                        UserId = row.UserId,
                    };
                    _db.StationRegisterEntries.Add(existingDay);
                }
                // Both new and existing entries get the title, so re-saving a week overwrites
                // shift names in place.
                existingDay.Title = title;
            }
        }
        // All additions, edits and deletions for the week are saved in a single call.
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------------------- salaries

    public async Task<int> PostSalariesAsync(PostSalariesDto dto, CancellationToken ct = default)
    {
        var start = new DateTime(dto.Year, dto.Month, 1);
        // The payday is the end of that month, or today for the current month.
        var payDate = start.AddMonths(1).AddDays(-1) < DateTime.Today ? start.AddMonths(1).AddDays(-1) : DateTime.Today;
        // Runs before any sheet is read or any entry built. For example, posting the current month
        // mid-month dates the journal today, while a month whose last day has passed is dated on
        // that day.
        await _db.EnsurePeriodOpenAsync(payDate, ct);

        var sheet = await GetSalarySheetAsync(dto.Year, dto.Month, ct);
        // Only ticked users whose sheet line is not yet posted are kept, so re-running a month
        // skips people already paid.
        var lines = sheet.Where(l => dto.UserIds.Contains(l.UserId) && !l.Posted).ToList();

        // The four ledger accounts are looked up once, before the loop, and reused for every
        // person.
        var salaries = await _db.GetSystemAccountAsync("5200", ct);
        var commissionAcc = await _db.GetSystemAccountAsync("5210", ct);
        var shortageAcc = await _db.GetSystemAccountAsync("1150", ct);
        var advanceAcc = await _db.GetSystemAccountAsync("1160", ct);
        // The last argument is true only for the Bank and Cheque modes.
        var money = await _db.ResolveMoneyAccountAsync(DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode), dto.MoneyAccountId,
            dto.PaymentMode is "Bank" or "Cheque", ct);

        var count = 0;
        // One transaction spans every person. If an exception leaves the loop, await using
        // disposes it uncommitted, which undoes the per-person saves already made.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        foreach (var line in lines)
        {
            // The voucher number is fixed per month and user. It also serves as the journal
            // reference and as the link on the settlement records below.
            var voucher = $"SAL-{start:yyyyMM}-{line.UserId}";
            // Each deduction is zero unless its option is ticked in the request.
            var deductShortage = dto.DeductShortages ? line.ShortageDue : 0;
            var deductAdvance = dto.DeductAdvances ? line.AdvanceDue : 0;
            var deductLoan = dto.DeductLoans ? line.LoanInstalment : 0;
            // Worked example: gross 30000, shortage 2000, advance 5000 and loan 3000 leave 20000
            // payable.
            var payable = line.Gross - deductShortage - deductAdvance - deductLoan;
            // A single person whose deductions exceed gross aborts the whole batch, including
            // people already processed.
            if (payable < 0)
                throw new InvalidOperationException(
                    $"{line.FullName}: the deductions ({deductShortage + deductAdvance + deductLoan:N2}) are more than the pay ({line.Gross:N2}) - untick some deductions.");

            // Salary = gross less commission, commission on its own account; the shortage
            // claim on the person (1150) clears; advances and loans reduce 1160; the rest
            // is paid from the money account.
            var cashSalary = line.Gross - line.Commission;
            // With the same numbers and a commission of 4000, the debits are 26000 salary plus
            // 4000 commission. The credits are 2000 shortage, 8000 advance and loan combined, and
            // 20000 money, so both sides total 30000.
            var salaryLines = new List<JournalEntryLine>();
            if (cashSalary > 0)
                salaryLines.Add(new JournalEntryLine { AccountId = salaries.Id, DebitAmount = cashSalary });
            if (line.Commission > 0)
                salaryLines.Add(new JournalEntryLine { AccountId = commissionAcc.Id, DebitAmount = line.Commission });
            if (deductShortage > 0)
                salaryLines.Add(new JournalEntryLine { AccountId = shortageAcc.Id, CreditAmount = deductShortage });
            if (deductAdvance + deductLoan > 0)
                salaryLines.Add(new JournalEntryLine { AccountId = advanceAcc.Id, CreditAmount = deductAdvance + deductLoan });
            if (payable > 0)
                salaryLines.Add(new JournalEntryLine { AccountId = money.Id, CreditAmount = payable });
            // Reached only when every amount is zero, such as a gross of zero with no deductions.
            // No journal is written and count does not grow.
            if (salaryLines.Count == 0) continue;

            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = voucher,
                VoucherType = VoucherType.Journal,
                EntryDate = payDate,
                ReferenceNo = voucher,
                Description = $"Salary {start:MMM yyyy} - {line.FullName}",
                Lines = salaryLines,
            });

            // Settle the cashier's records - and the register: deductions fall from the
            // person's balance and from the advance/loan in it, so the register keeps
            // summing to the ledger.
            if (deductShortage > 0)
                _db.AttendantCashEntries.Add(new AttendantCashEntry
                {
                    UserId = line.UserId,
                    Kind = AttendantCashEntryKind.ShortageRecovered,
                    Amount = deductShortage,
                    EntryDate = payDate,
                    VoucherNo = voucher,
                    Notes = "From salary",
                });
            // Register amounts are negative, so summing a person's StaffAdvance or StaffLoan
            // entries drops by what was recovered.
            if (deductAdvance > 0)
                _db.StationRegisterEntries.Add(new StationRegisterEntry
                {
                    Kind = "StaffAdvance",
                    EntryDate = payDate,
                    UserId = line.UserId,
                    Title = "Recovered from salary",
                    Amount = -deductAdvance,
                    VoucherNo = voucher,
                });
            if (deductLoan > 0)
                _db.StationRegisterEntries.Add(new StationRegisterEntry
                {
                    Kind = "StaffLoan",
                    EntryDate = payDate,
                    UserId = line.UserId,
                    Title = "Instalment from salary",
                    Amount = -deductLoan,
                    VoucherNo = voucher,
                });
            // Saving per person keeps each person's journal and settlement rows together inside
            // the open transaction.
            await _db.SaveChangesAsync(ct);
            count++;
        }
        await tx.CommitAsync(ct);
        // The count covers only people for whom a journal was written.
        return count;
    }

    // ---------------------------------------------------------------------------- fuel receipt quality (TCF1)

    /// <summary>Vcf15 for a density (kg/m³, or g/cc) at temp °C, referenced to 15 °C.</summary>
    public static decimal Vcf15(decimal densityKgM3, decimal temperatureC)
    {
        // The density is converted to kg/m³ first. Its band then picks the constants: below 770,
        // 770 up to 839, and 839 or above.
        double rho = (double)KgM3(densityKgM3);
        double K0, K1;
        if (rho < 770)      { K0 = 346.4228; K1 = 0.4388; }
        else if (rho < 839) { K0 = 594.5418; K1 = 0.0;    }
        else                { K0 = 186.9696; K1 = 0.4862; }
        // For rho = 750, alpha ≈ 346.4228/562500 + 0.4388/750 ≈ 0.0012009.
        double alpha = K0 / (rho * rho) + K1 / rho;
        double dt = (double)temperatureC - 15.0;
        // At 15 °C, dt is zero and the factor is exactly 1. With alpha ≈ 0.0012009 at 25 °C, the
        // exponent is about −0.012125, giving 0.98795.
        return (decimal)Math.Round(Math.Exp(-alpha * dt * (1.0 + 0.8 * alpha * dt)), 5);
    }

    /// <summary>
    /// Values below 2 are read as g/cc, so 0.835 becomes 835; larger values pass through unchanged.
    /// </summary>
    private static decimal KgM3(decimal density) => density < 2 ? density * 1000m : density;

    public async Task SaveUnloadChecklistAsync(int receiptId, string? checklist, CancellationToken ct = default)
    {
        var receipt = await _db.TankReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct)
            ?? throw new KeyNotFoundException($"Tank receipt {receiptId} not found.");
        // Blank or whitespace input stores null; anything else is trimmed.
        receipt.UnloadChecklist = string.IsNullOrWhiteSpace(checklist) ? null : checklist.Trim();
        await _db.SaveChangesAsync(ct);
    }

    private async Task<decimal> SettingNumberAsync(string key, decimal fallback, CancellationToken ct)
    {
        var raw = await _settings.GetValueAsync(key, ct);
        // Parsing uses invariant culture with thousands separators allowed, so "1,250.5" gives
        // 1250.5. Unparsable or negative values return the fallback.
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) && n >= 0 ? n : fallback;
    }

    // ---------------------------------------------------------------------------- refill

    public async Task<int> CreateFuelOrderAsync(CreateFuelOrderDto dto, CancellationToken ct = default)
    {
        // The purchase-order service is optional, so fuel orders fail clearly when it is absent.
        if (_orders is null)
            throw new InvalidOperationException("Purchase orders are not available.");
        if (dto.Liters <= 0)
            throw new InvalidOperationException("Enter the liters to order.");

        // The order has exactly one line: the fuel product, with the liters as its quantity at the
        // given unit cost. Blank notes default to "Fuel order".
        var order = await _orders.CreateAsync(new CreatePurchaseOrderDto(
            dto.SupplierId, dto.ExpectedDate,
            string.IsNullOrWhiteSpace(dto.Notes) ? "Fuel order" : dto.Notes,
            new[] { new PurchaseOrderLineInputDto(dto.ProductId, dto.Liters, dto.UnitCost) }), ct);
        return order.Id;
    }

    public async Task<int> TransferBetweenTanksAsync(TankTransferDto dto, int userId, CancellationToken ct = default)
    {
        if (dto.Liters <= 0)
            throw new InvalidOperationException("Enter the liters moved.");
        // Identical tank ids are rejected before any lookup.
        if (dto.FromTankId == dto.ToTankId)
            throw new InvalidOperationException("Pick two different tanks.");

        // Only the source tank loads its product, because the stock movements use that product's
        // base unit and cost price for both sides.
        var from = await _db.Tanks.AsNoTracking().Include(t => t.Product).FirstOrDefaultAsync(t => t.Id == dto.FromTankId, ct)
            ?? throw new KeyNotFoundException("Tank not found.");
        var to = await _db.Tanks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == dto.ToTankId, ct)
            ?? throw new KeyNotFoundException("Tank not found.");
        // Both tanks must hold the same product id.
        if (from.ProductId != to.ProductId)
            throw new InvalidOperationException("Fuel can only be moved between tanks of the same fuel.");
        // The entry time comes back from CheckEntryTimeAsync and is used for both the register
        // entry and the stock movements.
        var at = await FuelStationService.CheckEntryTimeAsync(_db, dto.At, null, ct);

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var entry = new StationRegisterEntry
        {
            Kind = "TankTransfer",
            EntryDate = at,
            Title = from.Name + " -> " + to.Name,
            TankId = from.Id,
            Quantity = dto.Liters,
            UserId = userId,
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            Status = from.WarehouseId == to.WarehouseId ? "Same station" : "Between stations",
        };
        _db.StationRegisterEntries.Add(entry);
        // Saved before any stock call, so entry.Id is assigned and can be the reference on both
        // movements.
        await _db.SaveChangesAsync(ct);
        // A move within one warehouse changes no stock totals, so only the register entry is kept.
        if (from.WarehouseId != to.WarehouseId)
        {
            if (_stock is null)
                throw new InvalidOperationException("Stock is not available.");
            // Stock leaves the source warehouse as a negative quantity and enters the destination
            // as the same positive quantity, both referenced to this entry. The transaction
            // commits them together with the register entry.
            await _stock.RecordMovementAsync(from.ProductId, null, from.WarehouseId, -dto.Liters, from.Product.BaseUnitId, from.Product.CostPrice,
                StockReferenceType.StockTransferOut, entry.Id, at, ct);
            await _stock.RecordMovementAsync(from.ProductId, null, to.WarehouseId, dto.Liters, from.Product.BaseUnitId, from.Product.CostPrice,
                StockReferenceType.StockTransferIn, entry.Id, at, ct);
        }
        await tx.CommitAsync(ct);
        return entry.Id;
    }

    public Task<IReadOnlyList<TankDipChartEntryDto>> GenerateDipChartAsync(DipChartShapeDto s, CancellationToken ct = default)
    {
        // A step of zero or less falls back to 10 mm.
        decimal step = s.StepMm <= 0 ? 10m : s.StepMm;
        decimal D = s.DiameterOrHeightMm;
        if (s.LengthMm <= 0 || D <= 0) throw new InvalidOperationException("Enter the tank's length and diameter (or height).");
        if (s.Shape == "Box" && s.WidthMm <= 0) throw new InvalidOperationException("Enter the tank's width.");
        var rows = new List<TankDipChartEntryDto>();
        // With D = 1000 and step = 300, rows are produced at 0, 300, 600 and 900 mm.
        for (decimal dip = 0; dip <= D; dip += step)
            rows.Add(new TankDipChartEntryDto(dip, Math.Round(Volume(s, dip), 1)));
        // In that example 900 < 1000, so a final row at exactly 1000 mm is appended. This way the
        // chart always ends at full depth.
        if (rows[^1].DipMm < D) rows.Add(new TankDipChartEntryDto(D, Math.Round(Volume(s, D), 1)));
        return Task.FromResult((IReadOnlyList<TankDipChartEntryDto>)rows);
    }

    // Volume of liquid at depth hMm (0..D), in litres, for each shape. Lengths in mm
    // here (params), converted to metres only inside.
    private static decimal Volume(DipChartShapeDto s, decimal hMm)
    {
        // Depths are in mm and are converted to metres here. Multiplying by 1000 at the end turns
        // cubic metres into litres.
        double h = (double)hMm / 1000.0;
        double L = (double)s.LengthMm / 1000.0;
        switch (s.Shape)
        {
            case "Vertical":
            {
                // For an upright tank, DiameterOrHeightMm is the diameter, and the volume is the
                // circle area times the dip.
                double r = (double)s.DiameterOrHeightMm / 2000.0;
                return (decimal)(Math.PI * r * r * h * 1000.0);
            }
            case "Box":
            {
                double w = (double)s.WidthMm / 1000.0;
                return (decimal)(L * w * h * 1000.0);
            }
            default:
            {
                // Horizontal cylinder: circular-segment area times length.
                double r = (double)s.DiameterOrHeightMm / 2000.0;
                // The depth is clamped to 0..diameter so the Acos and Sqrt arguments stay in
                // range.
                h = Math.Min(Math.Max(h, 0.0), 2.0 * r);
                // At half depth, with r = 1 and h = 1, Acos(0) = π/2 and the second term is 0. A 5
                // m length then gives about 7854 litres.
                double area = r * r * Math.Acos((r - h) / r) - (r - h) * Math.Sqrt(Math.Max(0.0, 2 * r * h - h * h));
                return (decimal)(area * L * 1000.0);
            }
        }
    }

    // ---------------------------------------------------------------------------- register

    public async Task<IReadOnlyList<StationRegisterDto>> GetRegisterAsync(string kind, DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Adding one day to the end makes the whole to-day inclusive. Results are newest first,
        // with the higher id first on ties.
        var end = to.Date.AddDays(1);
        var entries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == kind && e.EntryDate >= from.Date && e.EntryDate < end)
            .OrderByDescending(e => e.EntryDate).ThenByDescending(e => e.Id)
            .ToListAsync(ct);
        return await ToRegisterDtosAsync(entries, ct);
    }

    public async Task<IReadOnlyList<StationRegisterDto>> GetRegisterDueAsync(int withinDays, CancellationToken ct = default)
    {
        // There is no lower bound, so overdue entries of every kind are included. Entries with a
        // null status count as not done, and results are ordered soonest due first.
        var until = DateTime.Today.AddDays(withinDays);
        var entries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.DueDate != null && e.DueDate <= until && (e.Status == null || e.Status != "Done"))
            .OrderBy(e => e.DueDate)
            .ToListAsync(ct);
        return await ToRegisterDtosAsync(entries, ct);
    }
}
