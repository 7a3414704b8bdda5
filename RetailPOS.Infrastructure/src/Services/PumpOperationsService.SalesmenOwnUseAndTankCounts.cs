/*
 * Handles the corrections and checks around a fuel shift. Cash movements and counter sales are
 * changed by removing the old record and recording a new one. Salesmen's sales and credit slips
 * are totalled from nozzle readings and compared with the cash they hand in, and a salesman's
 * shortage or excess is posted as an attendant entry with a matching journal. Own use and manual
 * tank adjustments move stock at cost and post journals, tank counts store dip readings and can
 * book variances, and two read-only reports list setup gaps and per-day problems. Deletions set
 * IsDeleted rather than removing rows, and postings check that the period is open before writing
 * the entity, the stock movement and the journal inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Counter-sale corrections, salesmen cash, own use, tank counts and the day checks.</summary>
public partial class PumpOperationsService : IPumpOperationsService
{
    // ---------- cash movements ----------

    public async Task<int> UpdateCashMovementAsync(int id, CreateShiftCashMovementDto dto, CancellationToken ct = default)
    {
        // Loaded untracked together with its shift, because only the shift's status and id are
        // used here; the row itself is handled by the delete call below.
        var movement = await _db.ShiftCashMovements.AsNoTracking().Include(m => m.ShiftSession)
                           .FirstOrDefaultAsync(m => m.Id == id, ct)
                       ?? throw new KeyNotFoundException($"Cash movement {id} not found.");
        // A movement whose shift is missing also fails here, since a null status is not Open.
        if (movement.ShiftSession?.Status != ShiftStatus.Open)
            throw new InvalidOperationException("This shift is already closed - its cash drops and deposits can no longer be changed.");
        // Every check runs before the delete, so a rejected change leaves the old movement in
        // place.
        if (dto.Amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        if (!Enum.TryParse<ShiftCashMovementKind>(dto.Kind, out _))
            throw new InvalidOperationException("Choose Safe Drop or Bank Deposit.");

        // A deposit's journal carries the movement id, so the change is a new movement in place of the old.
        await DeleteCashMovementAsync(id, ct);
        // The with-expression forces the original shift, so the DTO cannot move a movement to
        // another shift; the caller gets the new movement's id, and the old id no longer applies.
        return await RecordCashMovementAsync(dto with { ShiftSessionId = movement.ShiftSessionId }, ct);
    }

    // ---------- counter sales ----------

    public async Task DeleteCounterSaleAsync(int id, int userId, string reason, CancellationToken ct = default)
    {
        // Checked before anything is loaded; the reason is trimmed before it is handed to the
        // invoice void.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to take a sale back.");
        // Loaded tracked so that the IsDeleted flag set after the void is saved.
        var sale = await _db.FuelCounterSales.FirstOrDefaultAsync(s => s.Id == id, ct)
                   ?? throw new KeyNotFoundException($"Counter sale {id} not found.");
        // The void puts the litres back into stock and reverses the sale's journal.
        await _sales.VoidInvoiceAsync(sale.SalesInvoiceId, userId, reason.Trim(), ct);
        // The soft delete happens only after the void returns; if the void throws, the counter
        // sale stays in place.
        sale.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<CounterSaleResultDto> UpdateCounterSaleAsync(UpdateCounterSaleDto dto, CancellationToken ct = default)
    {
        // A correction needs positive litres; removing a sale entirely goes through
        // DeleteCounterSaleAsync.
        if (dto.Liters <= 0) throw new InvalidOperationException("Enter the liters.");
        var sale = await _db.FuelCounterSales.AsNoTracking().FirstOrDefaultAsync(s => s.Id == dto.Id, ct)
                   ?? throw new KeyNotFoundException($"Counter sale {dto.Id} not found.");
        // The sale is billed again below, which needs an open shift and a valid mode; checked
        // first so a refused correction leaves the old sale standing.
        if (dto.PaymentMode is not ("Cash" or "Card" or "Bank" or "Wallet"))
            throw new InvalidOperationException("Choose Cash, Card, Bank or Wallet.");
        if (!await _db.ShiftSessions.AnyAsync(s => s.Id == sale.ShiftSessionId && s.Status == ShiftStatus.Open, ct))
            throw new InvalidOperationException("This shift is already closed - its counter sales can no longer be corrected.");
        // The old invoice is voided and the sale is billed again at its own price, so stock moves
        // by the difference.
        await DeleteCounterSaleAsync(sale.Id, dto.UserId, $"Counter sale corrected to {dto.Liters:N3} L", ct);
        // The new sale reuses the old sale's shift and product but takes the litres, payment mode,
        // user and money account from the DTO; the result describes the new sale, so its id
        // differs from dto.Id.
        var again = await RecordCounterSaleAsync(new CreateCounterSaleDto(
            sale.ShiftSessionId, sale.ProductId, dto.Liters, null, dto.PaymentMode, dto.UserId, dto.MoneyAccountId), ct);
        return again;
    }

    // ---------- salesmen ----------

    private sealed record SalesmanTotals(int UserId, List<string> Nozzles, decimal Liters, decimal Sales, decimal Slips);

    /// <summary>
    /// Builds per-user totals for one shift: the litres and value from nozzle readings and the sum
    /// of credit slips. It also returns the shift and the readings in id order, so
    /// GetSalesmanShiftAsync can reuse them.
    /// </summary>
    private async Task<(ShiftSession Shift, List<NozzleShiftReading> Readings, Dictionary<int, SalesmanTotals> Totals)>
        SalesmanTotalsAsync(int shiftSessionId, CancellationToken ct)
    {
        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
                    ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        var readings = await _db.NozzleShiftReadings.AsNoTracking().Include(r => r.Nozzle).ThenInclude(n => n!.Pump)
            .Where(r => r.ShiftSessionId == shiftSessionId).OrderBy(r => r.Id).ToListAsync(ct);
        var slips = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.ShiftSessionId == shiftSessionId).ToListAsync(ct);

        // A reading or slip with no salesman belongs to the shift's own user.
        var totals = new Dictionary<int, SalesmanTotals>();
        // A get-or-create helper: the first time a user is seen, zero totals are inserted. The
        // record is immutable, so the updates below store a new copy made with `with`, while the
        // Nozzles list is one shared instance changed in place.
        SalesmanTotals Of(int userId) => totals.TryGetValue(userId, out var t) ? t
            : totals[userId] = new SalesmanTotals(userId, new List<string>(), 0m, 0m, 0m);
        foreach (var r in readings)
        {
            var t = Of(r.SalesmanUserId ?? shift.UserId);
            // The litres are the meter span less the test litres: opening 1000, closing 1250 and
            // test 5 give 245 L; with no closing reading yet, the span counts as zero.
            var liters = (r.ClosingReading ?? r.OpeningReading) - r.OpeningReading - r.TestLiters;
            // The label is the pump name and the nozzle number, trimmed when either is missing;
            // each label is listed once per user.
            var name = $"{r.Nozzle?.Pump?.Name} {r.Nozzle?.NozzleNumber}".Trim();
            if (!t.Nozzles.Contains(name)) t.Nozzles.Add(name);
            // Sales are rounded per reading before they are added; 245 L at 3.20 adds 784.00.
            totals[t.UserId] = t with { Liters = t.Liters + liters, Sales = t.Sales + Math.Round(liters * r.UnitPriceAtReading, 2) };
        }
        foreach (var s in slips)
        {
            var t = Of(s.SalesmanUserId ?? shift.UserId);
            totals[t.UserId] = t with { Slips = t.Slips + s.Amount };
        }
        return (shift, readings, totals);
    }

    /// <summary>
    /// Builds the voucher number for a salesman's posted difference; shift 42 and user 7 give
    /// JV-SMV-000042-7. The JV-SMV- prefix is how the other methods tell salesman postings from the
    /// shift's own.
    /// </summary>
    private static string SalesmanVoucher(int shiftSessionId, int userId) => $"JV-SMV-{shiftSessionId:D6}-{userId}";

    public async Task<SalesmanShiftDto> GetSalesmanShiftAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var (_, readings, totals) = await SalesmanTotalsAsync(shiftSessionId, ct);
        // In the per-pump view, readings without a loaded pump are skipped and each nozzle number
        // is listed once; the salesman shown is the first non-null one in reading-id order, or
        // null when none is assigned.
        var pumps = readings.Where(r => r.Nozzle?.Pump != null)
            .GroupBy(r => r.Nozzle!.PumpId)
            .Select(g => new PumpSalesmanDto(g.Key, g.First().Nozzle!.Pump!.Name,
                string.Join(", ", g.Select(r => r.Nozzle!.NozzleNumber).Distinct()),
                g.Select(r => r.SalesmanUserId).FirstOrDefault(u => u != null)))
            .OrderBy(p => p.PumpName).ToList();

        // Keyed by user, so one cash row per user is expected; ToDictionaryAsync throws if a shift
        // holds two rows for the same user.
        var cash = await _db.ShiftSalesmanCash.AsNoTracking()
            .Where(c => c.ShiftSessionId == shiftSessionId).ToDictionaryAsync(c => c.UserId, ct);
        // Collects the users whose difference is already posted, found by the salesman voucher
        // prefix.
        var posted = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.ShiftSessionId == shiftSessionId && e.VoucherNo != null && e.VoucherNo.StartsWith("JV-SMV-"))
            .Select(e => e.UserId).ToListAsync(ct);
        // Someone who handed cash in but sold nothing still has an account to settle.
        foreach (var userId in cash.Keys.Where(u => !totals.ContainsKey(u)))
            totals[userId] = new SalesmanTotals(userId, new List<string>(), 0m, 0m, 0m);
        var ids = totals.Keys.ToList();
        // Looks up the names of every user with totals; a user missing from Users gets an empty
        // name.
        var names = await _db.Users.AsNoTracking().Where(u => ids.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var accounts = totals.Values.Select(t =>
        {
            var handed = cash.GetValueOrDefault(t.UserId);
            var card = handed?.CardHandedIn ?? 0m;
            // What the salesman owes in cash: his sales less the credit slips and the card takings.
            var due = t.Sales - t.Slips - card;
            // Example: sales of 5000, slips of 800 and card takings of 1200 make 3000 due, and
            // 2950 handed in gives a difference of -50, a shortage. With no cash row the
            // difference is 0 and HandedIn is false, which PostSalesmanVarianceAsync refuses.
            var cashIn = handed?.CashHandedIn ?? 0m;
            return new SalesmanAccountDto(t.UserId, names.GetValueOrDefault(t.UserId, string.Empty),
                string.Join(", ", t.Nozzles), t.Liters, t.Sales, t.Slips, card, cashIn, due,
                handed is null ? 0m : cashIn - due, handed is not null, posted.Contains(t.UserId));
        }).OrderBy(a => a.Name).ToList();
        return new SalesmanShiftDto(pumps, accounts);
    }

    /// <summary>
    /// Sets the salesman on every reading of the pump in the shift, or clears it with null; cleared
    /// readings count toward the shift's own user in the totals. A pump with no readings in that
    /// shift throws rather than doing nothing.
    /// </summary>
    public async Task AssignPumpSalesmanAsync(int shiftSessionId, int pumpId, int? userId, CancellationToken ct = default)
    {
        if (userId is { } uid && !await _db.Users.AnyAsync(u => u.Id == uid, ct))
            throw new KeyNotFoundException($"User {uid} not found.");
        var readings = await _db.NozzleShiftReadings
            .Where(r => r.ShiftSessionId == shiftSessionId && r.Nozzle!.PumpId == pumpId).ToListAsync(ct);
        if (readings.Count == 0)
            throw new InvalidOperationException("This pump has no readings in the shift.");
        foreach (var r in readings) r.SalesmanUserId = userId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Applies the same rule to a single credit slip: null hands the slip back to the shift's own
    /// user.
    /// </summary>
    public async Task AssignSlipSalesmanAsync(int creditSaleId, int? userId, CancellationToken ct = default)
    {
        if (userId is { } uid && !await _db.Users.AnyAsync(u => u.Id == uid, ct))
            throw new KeyNotFoundException($"User {uid} not found.");
        var slip = await _db.NozzleCreditSales.FirstOrDefaultAsync(s => s.Id == creditSaleId, ct)
                   ?? throw new KeyNotFoundException($"Credit slip {creditSaleId} not found.");
        slip.SalesmanUserId = userId;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SaveSalesmanCashAsync(SaveSalesmanCashDto dto, CancellationToken ct = default)
    {
        if (dto.CashHandedIn < 0 || dto.CardHandedIn < 0)
            throw new InvalidOperationException("The amounts can't be negative.");
        // Posting locks the figures: once the salesman voucher exists, the cash can't change until
        // UnpostSalesmanVarianceAsync removes it.
        if (await _db.AttendantCashEntries.AnyAsync(e => e.VoucherNo == SalesmanVoucher(dto.ShiftSessionId, dto.UserId), ct))
            throw new InvalidOperationException("This salesman's difference is already posted - unpost it before changing the cash.");
        var row = await _db.ShiftSalesmanCash
            .FirstOrDefaultAsync(c => c.ShiftSessionId == dto.ShiftSessionId && c.UserId == dto.UserId, ct);
        // Nothing handed in clears the entry.
        if (dto.CashHandedIn == 0 && dto.CardHandedIn == 0 && string.IsNullOrWhiteSpace(dto.Notes))
        {
            // Soft-deletes an existing row; when there is no row, nothing is stored.
            if (row is not null) row.IsDeleted = true;
        }
        else
        {
            // Creates the row on the first save for this shift and user, then overwrites both
            // amounts and the notes.
            row ??= _db.ShiftSalesmanCash.Add(new ShiftSalesmanCash { ShiftSessionId = dto.ShiftSessionId, UserId = dto.UserId }).Entity;
            row.CashHandedIn = dto.CashHandedIn;
            row.CardHandedIn = dto.CardHandedIn;
            row.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task PostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default)
    {
        var voucher = SalesmanVoucher(shiftSessionId, userId);
        // A difference that is already posted makes this a silent no-op, so a repeated call never
        // posts twice.
        if (await _db.AttendantCashEntries.AnyAsync(e => e.VoucherNo == voucher, ct)) return;
        // The shift's own cash difference and the salesmen's would charge the same money twice.
        if (await _db.AttendantCashEntries.AnyAsync(e => e.ShiftSessionId == shiftSessionId
                && e.VoucherNo != null && !e.VoucherNo.StartsWith("JV-SMV-"), ct))
            throw new InvalidOperationException("This shift's cash difference is already posted as a whole.");

        // The difference is recomputed from the stored readings, slips and cash rather than taken
        // from the caller.
        var account = (await GetSalesmanShiftAsync(shiftSessionId, ct)).Accounts.FirstOrDefault(a => a.UserId == userId);
        if (account is null || !account.HandedIn)
            throw new InvalidOperationException("Enter the cash this salesman handed in first.");
        // A zero difference posts nothing and leaves no voucher, so SaveSalesmanCashAsync stays
        // open for this user.
        if (account.Difference == 0) return;

        // The entry is booked on the shift's close time, or on the current time while the shift is
        // still open, and that date's period must be open.
        var shift = await _db.ShiftSessions.AsNoTracking().FirstAsync(s => s.Id == shiftSessionId, ct);
        var date = shift.ClosedAt ?? DateTime.Now;
        await _db.EnsurePeriodOpenAsync(date, ct);
        // Example: a difference of -50 is a shortage of 50, which debits the receivable account
        // and credits cash 1000; a difference of +50 debits cash and credits the cash-over
        // account.
        var isShort = account.Difference < 0;
        var amount = Math.Abs(account.Difference);
        // The attendant entry and the journal share the voucher and are saved together in one
        // transaction, so neither exists without the other.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        _db.AttendantCashEntries.Add(new AttendantCashEntry
        {
            UserId = userId,
            ShiftSessionId = shiftSessionId,
            Kind = isShort ? AttendantCashEntryKind.Shortage : AttendantCashEntryKind.Excess,
            Amount = amount,
            EntryDate = date,
            VoucherNo = voucher,
            Notes = $"Salesman cash {(isShort ? "short" : "over")} in shift #{shiftSessionId}"
        });
        // The same books as a shift's difference: a shortage is owed by the salesman, an excess is income.
        var cash = await _db.GetSystemAccountAsync("1000", ct);
        var other = await _db.GetSystemAccountAsync(isShort ? AttendantCashPosting.ReceivableCode : AttendantCashPosting.CashOverCode, ct);
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = voucher,
            VoucherType = VoucherType.Journal,
            EntryDate = date,
            Description = $"Cash {(isShort ? "short" : "over")} in shift #{shiftSessionId} - {account.Name}",
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = isShort ? other.Id : cash.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = isShort ? cash.Id : other.Id, DebitAmount = 0, CreditAmount = amount }
            }
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task UnpostSalesmanVarianceAsync(int shiftSessionId, int userId, CancellationToken ct = default)
    {
        var voucher = SalesmanVoucher(shiftSessionId, userId);
        // The posting is found by its voucher number; a missing posting throws instead of passing
        // silently.
        var entry = await _db.AttendantCashEntries.FirstOrDefaultAsync(e => e.VoucherNo == voucher, ct)
                    ?? throw new InvalidOperationException("This salesman's difference is not posted.");
        await RemoveAttendantEntryAsync(entry, ct);
    }

    public async Task DeleteAttendantEntryAsync(int id, CancellationToken ct = default)
    {
        var entry = await _db.AttendantCashEntries.FirstOrDefaultAsync(e => e.Id == id, ct)
                    ?? throw new KeyNotFoundException($"Attendant entry {id} not found.");
        // Shortage and excess kinds are refused here and are undone by unposting instead.
        if (entry.Kind is AttendantCashEntryKind.Shortage or AttendantCashEntryKind.Excess)
            throw new InvalidOperationException("A posted shift difference is undone by unposting it, not deleted.");
        await RemoveAttendantEntryAsync(entry, ct);
    }

    private async Task RemoveAttendantEntryAsync(AttendantCashEntry entry, CancellationToken ct)
    {
        // The entry's own date must fall in an open period, since its journal is removed.
        await _db.EnsurePeriodOpenAsync(entry.EntryDate, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // An entry without a voucher number has no journal to find, so only its flag is set.
        if (entry.VoucherNo is { } voucher)
            _db.RemoveJournal(await _db.FindJournalAsync(voucher, ct));
        entry.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    // ---------- own use ----------

    public async Task<OwnUseDto> RecordOwnUseAsync(CreateOwnUseDto dto, CancellationToken ct = default)
    {
        // Validation and the shift and product lookups run before the transaction, so a refusal
        // writes nothing.
        if (dto.Liters <= 0) throw new InvalidOperationException("Enter the liters.");
        if (string.IsNullOrWhiteSpace(dto.IssuedTo)) throw new InvalidOperationException("Say what the fuel was issued to.");
        if (!await _db.ShiftSessions.AnyAsync(s => s.Id == dto.ShiftSessionId, ct))
            throw new KeyNotFoundException($"Shift {dto.ShiftSessionId} not found.");
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
                      ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");
        // Stock leaves the warehouse of the product's lowest-id active tank; a product with no
        // active tank is refused.
        var warehouseId = await _db.Tanks.AsNoTracking()
            .Where(t => t.ProductId == product.Id && t.IsActive).OrderBy(t => t.Id)
            .Select(t => (int?)t.WarehouseId).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"{product.Name} has no active tank.");

        var at = dto.At ?? DateTime.Now;
        await _db.EnsurePeriodOpenAsync(at, ct);
        // Litres are kept to 3 places and the value to 2 at current cost; 12.3456 L at 2.10
        // becomes 12.346 L and 25.93.
        var liters = Math.Round(dto.Liters, 3);
        var amount = Math.Round(liters * product.CostPrice, 2);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var use = new FuelOwnUse
        {
            ShiftSessionId = dto.ShiftSessionId,
            ProductId = product.Id,
            Liters = liters,
            UnitCost = product.CostPrice,
            Amount = amount,
            IssuedTo = dto.IssuedTo.Trim(),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            IssuedAt = at,
            UserId = dto.UserId
        };
        _db.FuelOwnUses.Add(use);
        // The first save assigns the id that the voucher number is built from (id 123 gives
        // JV-OWN-000123), and the second save stores it.
        await _db.SaveChangesAsync(ct);
        use.VoucherNo = "JV-OWN-" + use.Id.ToString("D6");

        // Stock leaves the tank at cost; no cash and no sale are made.
        await _stock.RecordMovementAsync(product.Id, null, warehouseId, -liters, product.BaseUnitId, product.CostPrice,
            StockReferenceType.FuelOwnUse, use.Id, at, ct);
        // A zero value, such as a product with no cost price, still moves stock but posts no
        // journal.
        if (amount > 0)
        {
            // Cost of goods 5000 is debited and inventory 1200 is credited by the same amount.
            var cost = await _db.GetSystemAccountAsync("5000", ct);
            var inventory = await _db.GetSystemAccountAsync("1200", ct);
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = use.VoucherNo,
                VoucherType = VoucherType.Journal,
                EntryDate = at,
                Description = $"{liters:N2} L {product.Name} own use - {use.IssuedTo}",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = cost.Id, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = inventory.Id, DebitAmount = 0, CreditAmount = amount }
                }
            });
        }
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new OwnUseDto(use.Id, use.ShiftSessionId, use.ProductId, product.Name, use.Liters, use.UnitCost,
            use.Amount, use.IssuedTo, use.Notes, use.IssuedAt, use.VoucherNo, use.AppliedToSettlement);
    }

    /// <summary>
    /// Lists one shift's own-use records, newest issue first.
    /// </summary>
    public async Task<IReadOnlyList<OwnUseDto>> GetOwnUsesAsync(int shiftSessionId, CancellationToken ct = default)
        => await _db.FuelOwnUses.AsNoTracking()
            .Where(u => u.ShiftSessionId == shiftSessionId)
            .OrderByDescending(u => u.IssuedAt)
            .Select(u => new OwnUseDto(u.Id, u.ShiftSessionId, u.ProductId, u.Product!.Name, u.Liters, u.UnitCost,
                u.Amount, u.IssuedTo, u.Notes, u.IssuedAt, u.VoucherNo, u.AppliedToSettlement))
            .ToListAsync(ct);

    public async Task DeleteOwnUseAsync(int id, CancellationToken ct = default)
    {
        var use = await _db.FuelOwnUses.FirstOrDefaultAsync(u => u.Id == id, ct)
                  ?? throw new KeyNotFoundException($"Own-use record {id} not found.");
        // Only the record is flagged deleted and saved; nothing else is changed here.
        use.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    // ---------- tank variance postings ----------

    public async Task DeleteTankVariancePostingAsync(int id, CancellationToken ct = default)
    {
        var posting = await _db.TankVariancePostings.FirstOrDefaultAsync(p => p.Id == id, ct)
                      ?? throw new KeyNotFoundException($"Tank variance posting {id} not found.");
        // The period of the posting's AsOf date must be open, since both its stock and its journal
        // are reversed.
        await _db.EnsurePeriodOpenAsync(posting.AsOf, ct);
        var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == posting.ProductId, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The opposite stock movement takes the booked variance back out.
        await _stock.RecordMovementAsync(posting.ProductId, null, posting.WarehouseId, -posting.VarianceLiters,
            product.BaseUnitId, posting.UnitCost, StockReferenceType.DipVariance, posting.Id, posting.AsOf, ct);
        // The journal is found by the posting's voucher number and removed in the same transaction
        // as the stock reversal and the flag.
        _db.RemoveJournal(await _db.FindJournalAsync(posting.VoucherNo, ct));
        posting.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    public async Task<TankVariancePostingDto> PostManualTankAdjustmentAsync(ManualTankAdjustmentDto dto, int userId, CancellationToken ct = default)
    {
        // Liters is signed: a positive value adds stock, a negative value removes it, and zero is
        // refused.
        if (dto.Liters == 0) throw new InvalidOperationException("Enter the liters to adjust.");
        if (string.IsNullOrWhiteSpace(dto.Reason)) throw new InvalidOperationException("A reason is required.");
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
                      ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");
        // The tank is optional and only puts its name in the notes; an unknown tank id throws.
        var tankName = dto.TankId is { } tid
            ? await _db.Tanks.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Name).FirstOrDefaultAsync(ct)
              ?? throw new KeyNotFoundException($"Tank {tid} not found.")
            : null;

        var now = DateTime.Now;
        await _db.EnsurePeriodOpenAsync(now, ct);
        // Book stock is read before the movement, so the posting records the book figure, a dip of
        // book plus Liters, and the variance; a book of 5000 and -40 give a dip of 4960.
        var book = await _stock.GetCurrentStockAsync(dto.ProductId, dto.WarehouseId, ct);
        // The value uses the absolute litres at current cost, so it is never negative; the sign of
        // Liters alone decides the journal direction.
        var amount = Math.Round(Math.Abs(dto.Liters) * product.CostPrice, 2);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var posting = new TankVariancePosting
        {
            ProductId = dto.ProductId,
            WarehouseId = dto.WarehouseId,
            AsOf = now,
            BookLiters = book,
            DipLiters = book + dto.Liters,
            VarianceLiters = dto.Liters,
            UnitCost = product.CostPrice,
            Amount = amount,
            Notes = (tankName is null ? "" : tankName + ": ") + dto.Reason.Trim(),
            CreatedByUserId = userId
        };
        _db.TankVariancePostings.Add(posting);
        await _db.SaveChangesAsync(ct);
        // The voucher is built from the new id after the first save, for example JV-TADJ-000017.
        posting.VoucherNo = "JV-TADJ-" + posting.Id.ToString("D6");

        // The stock movement uses the signed litres and references the posting id;
        // DeleteTankVariancePostingAsync reverses it with the opposite sign.
        await _stock.RecordMovementAsync(dto.ProductId, null, dto.WarehouseId, dto.Liters, product.BaseUnitId,
            product.CostPrice, StockReferenceType.DipVariance, posting.Id, now, ct);
        if (amount > 0)
        {
            var inventory = await _db.GetSystemAccountAsync("1200", ct);
            var loss = await _db.GetSystemAccountAsync(DipLossAccountCode, ct);
            // A loss debits the dip-loss account and credits inventory 1200; a gain does the
            // reverse.
            var isLoss = dto.Liters < 0;
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = posting.VoucherNo,
                VoucherType = VoucherType.Journal,
                EntryDate = now,
                Description = $"{product.Name} stock adjusted {dto.Liters:+#,0.00;-#,0.00} L - {dto.Reason.Trim()}",
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = isLoss ? loss.Id : inventory.Id, DebitAmount = amount, CreditAmount = 0 },
                    new() { AccountId = isLoss ? inventory.Id : loss.Id, DebitAmount = 0, CreditAmount = amount }
                }
            });
        }
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new TankVariancePostingDto(posting.Id, posting.AsOf, product.Name, posting.BookLiters,
            posting.DipLiters, posting.VarianceLiters, posting.Amount, posting.VoucherNo, posting.Notes);
    }

    // ---------- tank count ----------

    public async Task<TankCountSheetDto> GetTankCountSheetAsync(DateTime countTime, CancellationToken ct = default)
    {
        // Loads the active tanks in code order; their ids bound the chart and dip queries.
        var tanks = await _db.Tanks.AsNoTracking().Include(t => t.Product)
            .Where(t => t.IsActive).OrderBy(t => t.Code).ToListAsync(ct);
        var tankIds = tanks.Select(t => t.Id).ToList();
        // Holds the tanks that have any dip chart entry; a tank also counts as charted below when
        // it has a shape type.
        var charted = (await _db.TankDipChartEntries.AsNoTracking().Where(c => tankIds.Contains(c.TankId))
            .Select(c => c.TankId).Distinct().ToListAsync(ct)).ToHashSet();
        var dips = await _db.TankDipReadings.AsNoTracking()
            .Where(d => tankIds.Contains(d.TankId) && d.DipDate <= countTime).ToListAsync(ct);

        var rows = tanks.Select(t =>
        {
            // Takes the latest dip at or before the count time, with ties on the same time broken
            // by id; the dip fields are null when a tank has none.
            var last = dips.Where(d => d.TankId == t.Id).OrderBy(d => d.DipDate).ThenBy(d => d.Id).LastOrDefault();
            return new TankCountTankDto(t.Id, t.Name, t.ProductId, t.WarehouseId, t.Product?.Name ?? string.Empty,
                t.CapacityLiters, charted.Contains(t.Id) || t.ShapeType != null, last?.DipValueLiters, last?.DipDate);
        }).ToList();

        var pools = new List<TankCountPoolDto>();
        // Tanks of one product in one warehouse share a single book figure, so the sheet compares
        // their counts as a pool against the ledger total up to the count time.
        foreach (var pool in tanks.GroupBy(t => (t.ProductId, t.WarehouseId)))
        {
            var book = await _db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.ProductId == pool.Key.ProductId && e.WarehouseId == pool.Key.WarehouseId && e.TransactionDate <= countTime)
                .SumAsync(e => (decimal?)e.QuantityChangeBaseUnit, ct) ?? 0m;
            var first = pool.First();
            // The pool name joins its tank names, as in T1 + T2, and the pool carries the tank
            // count and the product's cost price, which is 0 without a product.
            pools.Add(new TankCountPoolDto(pool.Key.ProductId, pool.Key.WarehouseId, first.Product?.Name ?? string.Empty,
                string.Join(" + ", pool.Select(t => t.Name)), pool.Count(), book, first.Product?.CostPrice ?? 0m));
        }
        return new TankCountSheetDto(countTime, pools, rows);
    }

    public async Task<TankCountResultDto> SaveTankCountAsync(SaveTankCountDto dto, int userId, CancellationToken ct = default)
    {
        // Every line is validated as its reading is queued; a throw on any line comes before
        // SaveChangesAsync, so this call saves none of the count.
        if (dto.Lines.Count == 0) throw new InvalidOperationException("Enter at least one tank's count.");
        var ids = dto.Lines.Select(l => l.TankId).ToList();
        var tanks = await _db.Tanks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        var warnings = new List<string>();
        // CountedBy and Notes are joined with " - " and blanks are dropped; with both blank, the
        // readings get null notes.
        var notes = string.Join(" - ", new[] { dto.CountedBy, dto.Notes }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        foreach (var line in dto.Lines)
        {
            var tank = tanks.GetValueOrDefault(line.TankId) ?? throw new KeyNotFoundException($"Tank {line.TankId} not found.");
            if (line.CountedLiters < 0) throw new InvalidOperationException($"{tank.Name}: the count can't be negative.");
            // Going over capacity only adds a warning, and a tank with zero capacity is not
            // checked.
            if (line.CountedLiters > tank.CapacityLiters && tank.CapacityLiters > 0)
                warnings.Add($"{tank.Name}: {line.CountedLiters:N0} L is more than its capacity ({tank.CapacityLiters:N0} L).");
            // Each reading is stamped with the count time, not the save time, so it appears on a
            // count sheet for that time.
            _db.TankDipReadings.Add(new TankDipReading
            {
                TankId = tank.Id,
                DipDate = dto.CountTime,
                DipValueLiters = line.CountedLiters,
                Notes = notes.Length == 0 ? null : notes,
                RecordedByUserId = userId
            });
        }
        await _db.SaveChangesAsync(ct);

        // A counted shortfall is a loss: each fuel whose tanks are all counted is booked at once.
        var postings = new List<TankVariancePostingDto>();
        var messages = new List<string>();
        if (dto.BookVariance)
        {
            // Makes one attempt per product and warehouse among the counted tanks; an
            // InvalidOperationException from one pool becomes a message while the others still
            // post, but any other exception ends the call after the readings are saved.
            foreach (var pool in tanks.Values.Select(t => (t.ProductId, t.WarehouseId)).Distinct())
            {
                try { postings.Add(await PostDipVarianceAsync(pool.ProductId, pool.WarehouseId, dto.Notes, ct)); }
                catch (InvalidOperationException ex) { messages.Add(ex.Message); }
            }
        }
        return new TankCountResultDto(dto.Lines.Count, postings, messages, warnings);
    }

    // ---------- setup and day checks ----------

    public async Task<IReadOnlyList<PumpSetupCheckDto>> GetSetupChecklistAsync(CancellationToken ct = default)
    {
        // Each check's flag is true when the check passes, and its third value gives the count or
        // the names that fail.
        var tanks = await _db.Tanks.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct);
        var pumps = await _db.Pumps.AsNoTracking().CountAsync(p => p.IsActive, ct);
        var nozzles = await _db.Nozzles.AsNoTracking().Include(n => n.Tank)
            .Where(n => n.Status == NozzleStatus.Active).ToListAsync(ct);
        var stocked = new List<string>();
        // stocked collects the pools that have no ledger entry at all; the Stock check passes only
        // when it stays empty and at least one tank exists.
        foreach (var pool in tanks.GroupBy(t => (t.ProductId, t.WarehouseId)))
            if (!await _db.StockLedgerEntries.AnyAsync(e => e.ProductId == pool.Key.ProductId && e.WarehouseId == pool.Key.WarehouseId, ct))
                stocked.Add(string.Join(" + ", pool.Select(t => t.Name)));
        // Lists the active nozzles whose last meter reading is zero or below.
        var noMeter = nozzles.Where(n => n.LastMeterReading <= 0).Select(n => n.NozzleNumber).ToList();
        var unpriced = new List<string>();
        // Lists the products of active tanks that have no price in effect now, with one name
        // lookup per such product.
        foreach (var productId in tanks.Select(t => t.ProductId).Distinct())
            if (!await _db.FuelPrices.AnyAsync(p => p.ProductId == productId && p.EffectiveFrom <= DateTime.Now, ct))
                unpriced.Add(await _db.Products.Where(p => p.Id == productId).Select(p => p.Name).FirstAsync(ct));

        return new List<PumpSetupCheckDto>
        {
            new("Tanks", tanks.Count > 0, tanks.Count.ToString()),
            new("Stock", tanks.Count > 0 && stocked.Count == 0, string.Join(", ", stocked)),
            new("Pumps", pumps > 0, pumps.ToString()),
            new("Nozzles", nozzles.Count > 0, nozzles.Count.ToString()),
            new("Meters", nozzles.Count > 0 && noMeter.Count == 0, string.Join(", ", noMeter)),
            new("Prices", tanks.Count > 0 && unpriced.Count == 0, string.Join(", ", unpriced)),
        };
    }

    public async Task<IReadOnlyList<PumpDayCheckDto>> GetDayChecksAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Business days start at the configured hour, so the range runs from the day start of
        // `from` to the day start after `to`.
        var hour = await PumpBusinessDay.HourAsync(_settings, ct);
        var start = PumpBusinessDay.Start(from, hour);
        var end = PumpBusinessDay.Start(to.Date.AddDays(1), hour);
        // Readings are chosen by their shift's opening time and assigned to a business day through
        // PumpBusinessDay.Of.
        var readings = await _db.NozzleShiftReadings.AsNoTracking().Include(r => r.ShiftSession)
            .Where(r => r.ShiftSession!.OpenedAt >= start && r.ShiftSession.OpenedAt < end).ToListAsync(ct);
        var dipDays = (await _db.TankDipReadings.AsNoTracking().Where(d => d.DipDate >= start && d.DipDate < end)
            .Select(d => d.DipDate).ToListAsync(ct)).Select(d => PumpBusinessDay.Of(d, hour)).ToHashSet();
        var nozzles = await _db.Nozzles.AsNoTracking().Include(n => n.Pump).Include(n => n.Tank).ThenInclude(t => t!.Product)
            .Where(n => n.Status == NozzleStatus.Active).ToListAsync(ct);
        // All price start times are loaded once and checked per day in memory.
        var prices = await _db.FuelPrices.AsNoTracking().Select(p => new { p.ProductId, p.EffectiveFrom }).ToListAsync(ct);

        var days = new List<PumpDayCheckDto>();
        // Days run from `to` back to `from`, newest first.
        for (var day = to.Date; day >= from.Date; day = day.AddDays(-1))
        {
            var dayReadings = readings.Where(r => PumpBusinessDay.Of(r.ShiftSession!.OpenedAt, hour) == day).ToList();
            var shifts = dayReadings.GroupBy(r => r.ShiftSessionId).ToList();
            // A shift is settled when it is closed and every reading that sold fuel is billed.
            var unsettled = shifts.Count(g => g.First().ShiftSession!.Status != ShiftStatus.Closed
                || g.Any(r => r.ClosingReading == null || (r.ClosingReading > r.OpeningReading && r.SalesInvoiceId == null)));
            // Nozzle gaps are reported only on days that have a shift; each active nozzle with no
            // reading that day is listed by pump name and nozzle number.
            var read = dayReadings.Select(r => r.NozzleId).ToHashSet();
            var gaps = shifts.Count == 0 ? new List<string>()
                : nozzles.Where(n => !read.Contains(n.Id)).Select(n => $"{n.Pump?.Name} {n.NozzleNumber}".Trim()).ToList();
            var dayEnd = PumpBusinessDay.Start(day.AddDays(1), hour);
            // A fuel lacks a price for the day when no price for it starts before the day's end.
            var noPrice = nozzles.Select(n => n.Tank?.Product).Where(p => p != null).DistinctBy(p => p!.Id)
                .Where(p => !prices.Any(x => x.ProductId == p!.Id && x.EffectiveFrom < dayEnd))
                .Select(p => p!.Name).ToList();
            // The dip flag is true when any tank dip falls within that business day.
            days.Add(new PumpDayCheckDto(day, shifts.Count, dipDays.Contains(day), unsettled, gaps, noPrice));
        }
        return days;
    }
}
