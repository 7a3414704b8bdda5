/*
 * Records the shop and service side of a fuel station pump routine. Shop sales are turned into
 * walk-in invoices through the sales service, while service jobs and oil changes become station
 * register entries that are saved and then posted. Free combo items produce a register entry, a
 * stock-out movement and a cost journal. The register table holds "ServiceJob", "OilChange",
 * "Attendance" and "Roster" rows told apart by Kind, with Status and RefNo carrying a different
 * meaning per kind. Staff pay terms are kept as per-user settings keys.
 */
using System.Globalization;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

// Fuel station pump routine - shop sales, services, oil changes, combos, staff and attendance.
namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>Shop sale - through the normal sale (stock out + rate card + till receipt), cash or card straight to the till.</summary>
    public async Task<string> RecordShopSaleAsync(ShopSaleDto dto, CancellationToken ct = default)
    {
        // The sales service is optional here, so the method fails before touching the database
        // when it is absent.
        if (_sales is null) throw new InvalidOperationException("Sales are not available.");
        // Rejects an empty basket and any line whose quantity is zero or negative.
        if (dto.Lines.Count == 0 || dto.Lines.Any(l => l.Qty <= 0))
            throw new InvalidOperationException("Add at least one item with a quantity.");
        // Only an Open shift with the given Id is accepted; a closed one throws the same error as
        // a missing one.
        var shift = await _db.ShiftSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId && s.Status == ShiftStatus.Open, ct)
            ?? throw new InvalidOperationException("No open shift - open a shift before selling.");
        // All products are loaded in one query and keyed by Id, so a ProductId with no product
        // makes the dictionary lookup below throw KeyNotFoundException.
        var products = await _db.Products.AsNoTracking().Include(p => p.TaxRate)
            .Where(p => dto.Lines.Select(l => l.ProductId).Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var lines = dto.Lines.Select(l =>
        {
            var p = products[l.ProductId];
            // The price typed on the line wins when positive, otherwise the product's SalePrice is
            // used; a product with no tax rate is taxed at 0.
            return new SalesInvoiceLineInputDto(p.Id, null, l.Qty, p.BaseUnitId,
                l.UnitPrice > 0 ? l.UnitPrice : p.SalePrice, 0, p.TaxRate?.Rate ?? 0, false, 0, null, null, 0);
        }).ToList();
        // Gross total including tax, e.g. 2 × 100 at 16% gives 232; it goes to the invoice rounded
        // to 2 decimals, and cash sales send no money account.
        var total = lines.Sum(l => l.Qty * l.UnitPrice * (1 + l.TaxPct / 100m));
        return (await _sales.CreateInvoiceAsync(new CreateSalesInvoiceDto(
            await _db.GetWalkInCustomerIdAsync(ct), await MainWarehouseIdAsync(ct),
            shift.Id, dto.UserId, "Retail Price", 0, dto.PaymentMode, Math.Round(total, 2),
            "Pump shop sale" + (string.IsNullOrWhiteSpace(dto.Notes) ? "" : " - " + dto.Notes.Trim()),
            lines, MoneyAccountId: dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId),
            ct)).InvoiceNo;
    }

    // ---------- Wash / tyre / oil ----------

    /// <summary>Price list for the service buttons: "Name=price" lines in settings.</summary>
    public async Task<IReadOnlyList<ServicePriceDto>> GetServicePricesAsync(CancellationToken ct = default)
    {
        // A blank setting falls back to four built-in services.
        var raw = await _settings.GetValueAsync(ServicesSetting, ct);
        // Each line is split on '='; lines without exactly one '=' or with a price that is not an
        // invariant number are dropped quietly, while "Wash=1,500" is read as 1500.
        return (string.IsNullOrWhiteSpace(raw)
                ? new[] { "Car wash=500", "Tyre air=50", "Puncture=300", "Engine wash=300" }
                : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(l => l.Split('='))
            .Where(p => p.Length == 2 && decimal.TryParse(p[1], NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            .Select(p => new ServicePriceDto(p[0].Trim(), decimal.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToList();
    }

    /// <summary>Service job - saved to the register and posted.</summary>
    public async Task<int> RecordServiceTicketAsync(ServiceTicketDto dto, CancellationToken ct = default)
    {
        // A zero or negative price is rejected along with a blank service name.
        if (string.IsNullOrWhiteSpace(dto.Service) || dto.Price <= 0)
            throw new InvalidOperationException("Pick the service and its price.");
        // The vehicle number goes into RefNo in upper case, and the job is marked Done at once.
        var entry = new StationRegisterEntry
        {
            Kind = "ServiceJob",
            EntryDate = DateTime.Now,
            Title = dto.Service.Trim(),
            RefNo = string.IsNullOrWhiteSpace(dto.VehicleNo) ? null : dto.VehicleNo.Trim().ToUpperInvariant(),
            Amount = dto.Price,
            UserId = dto.UserId,
            Status = "Done",
            Notes = dto.Notes,
        };
        _db.StationRegisterEntries.Add(entry);
        // Saved first so the entry has its database Id before it is posted.
        await _db.SaveChangesAsync(ct);
        await PostRegisterAsync(entry, true, dto.PaymentMode, dto.MoneyAccountId, ct);
        return entry.Id;
    }

    /// <summary>Oil change - km now + next due.</summary>
    public async Task<int> RecordOilChangeAsync(OilChangeDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.VehicleNo)) throw new InvalidOperationException("Enter the vehicle number.");
        // NextKm is optional, but when given it must exceed KmNow, so 45000 now and 45000 next is
        // rejected.
        if (dto.NextKm is { } nk && nk <= dto.KmNow)
            throw new InvalidOperationException("The next change must be more km than now.");
        // Status Open is what makes the entry eligible for reminders; Quantity holds the odometer
        // reading and Notes begin with the next-due km, e.g. "Next at 48,000 km. ".
        var entry = new StationRegisterEntry
        {
            Kind = "OilChange",
            EntryDate = DateTime.Now,
            Title = "Oil change " + dto.VehicleNo.Trim().ToUpperInvariant(),
            // Phone goes into RefNo - that's what the reminder sweep reads.
            RefNo = dto.Phone?.Trim(),
            Quantity = dto.KmNow,
            Amount = dto.Charge,
            DueDate = dto.NextDate,
            UserId = dto.UserId,
            Status = "Open",
            Notes = (dto.NextKm is { } nk2 ? $"Next at {nk2:N0} km. " : "") + dto.OilUsed,
        };
        _db.StationRegisterEntries.Add(entry);
        await _db.SaveChangesAsync(ct);
        // A free oil change is only recorded; posting happens only when a charge is made, and
        // always without a money account.
        if (dto.Charge > 0) await PostRegisterAsync(entry, true, dto.PaymentMode, null, ct);
        return entry.Id;
    }

    /// <summary>Send the due oil-change reminders on WhatsApp. Marks them sent.</summary>
    public async Task<int> SendServiceRemindersAsync(CancellationToken ct = default)
    {
        // With no WhatsApp sender nothing is sent or marked, and 0 is returned.
        if (_whatsApp is null) return 0;
        // Anything due within the next three days is included, overdue entries too.
        var until = DateTime.Today.AddDays(3);
        var due = await _db.StationRegisterEntries
            .Where(e => e.Kind == "OilChange" && e.Status == "Open" && e.DueDate != null && e.DueDate <= until
                        && e.RefNo != null).ToListAsync(ct);
        var station = await _settings.GetValueAsync("General.ShopName", ct) ?? "";
        var sent = 0;
        foreach (var e in due)
        {
            // Trim only removes the outer spaces left by empty notes or shop name; inner double
            // spaces remain.
            var text = $"{e.Title}: your next oil change is due on {e.DueDate:dd-MMM}. {e.Notes} {station}".Trim();
            // Only a non-null send result marks the entry Reminded; failed sends stay Open and are
            // picked up again on the next sweep.
            if (await _whatsApp.SendTextMessageAsync(e.RefNo!, text, ct) is not null) { e.Status = "Reminded"; sent++; }
        }
        // One save commits every status change made in the loop.
        await _db.SaveChangesAsync(ct);
        return sent;
    }

    // ---------- Combos ----------

    public async Task<ComboRuleDto?> GetComboForLitersAsync(decimal liters, CancellationToken ct = default)
    {
        var rules = await GetComboRulesAsync(ct);
        // The first rule whose MinLiters is reached wins, so the list order matters: with rules at
        // 20 and 40 liters listed in that order, 50 liters matches the 20 rule. Returns null when
        // none match.
        return rules.FirstOrDefault(r => liters >= r.MinLiters);
    }

    /// <summary>Give combo item free with fuel - register entry + stock out + cost journal.</summary>
    public async Task GiveComboItemAsync(int productId, decimal qty, string? note, CancellationToken ct = default)
    {
        if (_stock is null) throw new InvalidOperationException("Stock is not available.");
        if (qty <= 0) throw new InvalidOperationException("Enter the quantity.");
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct)
                      ?? throw new KeyNotFoundException("Product not found.");
        // No UserId or Amount is set; the entry shares the ServiceJob kind with paid service
        // tickets.
        var entry = new StationRegisterEntry
        {
            Kind = "ServiceJob",
            EntryDate = DateTime.Now,
            Title = "Free with fuel: " + product.Name,
            Quantity = qty,
            Status = "Done",
            Notes = note,
        };
        _db.StationRegisterEntries.Add(entry);
        // Saved first so entry.Id can serve as the stock reference and the voucher number.
        await _db.SaveChangesAsync(ct);
        // A negative quantity takes the item out of the main warehouse at its cost price.
        await _stock.RecordMovementAsync(product.Id, null, await MainWarehouseIdAsync(ct), -qty, product.BaseUnitId,
            product.CostPrice, StockReferenceType.StockAdjustment, entry.Id, entry.EntryDate, ct);
        // For example 2 × 350.125 gives 700.25; items with no cost get a stock movement but no
        // journal.
        decimal cost = Math.Round(qty * product.CostPrice, 2);
        if (cost > 0)
        {
            // Debits the account fetched as expense and credits the one fetched as stockAcc by the
            // same amount, so the voucher balances.
            var expense = await _db.GetSystemAccountAsync("5100", ct);
            var stockAcc = await _db.GetSystemAccountAsync("1200", ct);
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "REG-" + entry.Id.ToString("D6"), VoucherType = VoucherType.Journal,
                EntryDate = entry.EntryDate, ReferenceNo = "REG-" + entry.Id.ToString("D6"), Description = entry.Title,
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = expense.Id, DebitAmount = cost },
                    new() { AccountId = stockAcc.Id, CreditAmount = cost },
                },
            });
            // Voucher numbers pad the Id to six digits, e.g. Id 42 gives REG-000042; the second
            // save commits both the journal and this link.
            entry.VoucherNo = "REG-" + entry.Id.ToString("D6");
            await _db.SaveChangesAsync(ct);
        }
    }

    // ---------- Attendance & staff pay ----------

    private static string StaffKey(int userId, string field) => $"Staff.{userId}.{field}";

    /// <summary>
    /// Keys look like "Staff.7.Basic"; a missing or unparsable value returns the fallback.
    /// </summary>
    private async Task<decimal> StaffNumberAsync(int userId, string field, decimal fallback, CancellationToken ct)
        => decimal.TryParse(await _settings.GetValueAsync(StaffKey(userId, field), ct),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public async Task SaveStaffSetupAsync(StaffSetupDto dto, CancellationToken ct = default)
    {
        // StandardHours may be anywhere from 0 to 24 inclusive.
        if (dto.BasicSalary < 0 || dto.OvertimeRatePerHour < 0 || dto.CommissionPerLiter < 0 || dto.StandardHours is < 0 or > 24)
            throw new InvalidOperationException("Pay terms can't be negative (and a day has at most 24 hours).");
        // Each pay term is written to its own key; a blank phone or device number is stored as an
        // empty string.
        await _settings.SetValueAsync(StaffKey(dto.UserId, "Basic"), FormatInvariant(dto.BasicSalary), ct);
        await _settings.SetValueAsync(StaffKey(dto.UserId, "OvertimeRate"), FormatInvariant(dto.OvertimeRatePerHour), ct);
        await _settings.SetValueAsync(StaffKey(dto.UserId, "CommissionPerLiter"), FormatInvariant(dto.CommissionPerLiter), ct);
        await _settings.SetValueAsync(StaffKey(dto.UserId, "StandardHours"), FormatInvariant(dto.StandardHours), ct);
        await _settings.SetValueAsync(StaffKey(dto.UserId, "Phone"), dto.Phone?.Trim() ?? "", ct);
        await _settings.SetValueAsync(StaffKey(dto.UserId, DeviceNoField), dto.DeviceNo?.Trim() ?? "", ct);
    }

    /// <summary>Save one day's attendance for the lot (rows without a status = delete the day's mark).</summary>
    public async Task SaveAttendanceAsync(DateTime day, IReadOnlyList<AttendanceRowDto> rows, CancellationToken ct = default)
    {
        // The time part is dropped; today is allowed, but later days are not.
        var on = day.Date;
        if (on > DateTime.Today) throw new InvalidOperationException("The date can't be in the future.");
        // The day's entries are loaded tracked so the edits below are saved by the single save at
        // the end.
        var entries = await _db.StationRegisterEntries
            .Where(e => e.Kind == "Attendance" && e.EntryDate >= on && e.EntryDate < on.AddDays(1)).ToListAsync(ct);
        foreach (var r in rows)
        {
            // Rows are matched by UserId; users missing from the rows are left untouched.
            var e = entries.FirstOrDefault(x => x.UserId == r.UserId);
            if (string.IsNullOrWhiteSpace(r.Status))
            {
                // A blank status soft-deletes an existing mark, and does nothing when there is
                // none.
                if (e is not null) e.IsDeleted = true;
                continue;
            }
            if (e is null)
            {
                // New marks are dated at midnight of the chosen day.
                e = new StationRegisterEntry { Kind = "Attendance", EntryDate = on, UserId = r.UserId };
                _db.StationRegisterEntries.Add(e);
            }
            e.Title = string.IsNullOrWhiteSpace(r.Shift) ? "-" : r.Shift.Trim();
            e.Status = r.Status.Trim();
            // Stored as "08:00-16:00"; null only when both times are blank.
            e.RefNo = string.IsNullOrWhiteSpace(r.InTime) && string.IsNullOrWhiteSpace(r.OutTime) ? null : r.InTime?.Trim() + "-" + r.OutTime?.Trim();
            // Hours given explicitly win; otherwise they are worked out from the in and out times.
            e.Quantity = r.Hours > 0 ? r.Hours : HoursBetween(r.InTime, r.OutTime);
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns 0 when either time fails to parse.
    /// </summary>
    private static decimal HoursBetween(string? inTime, string? outTime)
    {
        if (!TimeSpan.TryParse(inTime, CultureInfo.InvariantCulture, out var a) ||
            !TimeSpan.TryParse(outTime, CultureInfo.InvariantCulture, out var b)) return 0;
        var hrs = (b - a).TotalHours;
        // E.g. 22:00 to 06:00 gives -16 hours, plus 24 makes 8; equal times give 0.
        if (hrs < 0) hrs += 24; // overnight shift
        return Math.Round((decimal)hrs, 2);
    }

    /// <summary>Week roster - one row per staff, the saved shift for each of the seven days (null where none).</summary>
    public async Task<IReadOnlyList<RosterRowDto>> GetRosterAsync(DateTime weekStart, CancellationToken ct = default)
    {
        // Any day can start the week; no weekday is enforced.
        var start = weekStart.Date;
        var entries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Roster" && e.EntryDate >= start && e.EntryDate < start.AddDays(7)).ToListAsync(ct);
        // Only active users get a row, ordered by full name, so roster entries of inactive users
        // are ignored.
        var users = await _db.Users.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.FullName).ToListAsync(ct);
        // Slot i holds the Title of the first entry on start plus i days, or null when that day
        // has none.
        return users.Select(u => new RosterRowDto(u.Id, u.FullName,
            Enumerable.Range(0, 7).Select(i => entries.FirstOrDefault(e => e.UserId == u.Id && e.EntryDate.Date == start.AddDays(i))?.Title).ToList())).ToList();
    }
}
