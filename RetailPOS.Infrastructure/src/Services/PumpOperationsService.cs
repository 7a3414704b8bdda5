using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    private readonly RetailPosDbContext _db;
    private readonly ISalesService _sales;
    private readonly IFuelStationService _fuel;
    private readonly ISystemSettingsService _settings;
    private readonly IWhatsAppService _whatsApp;
    private readonly ISmsService _sms;
    private readonly IStockService _stock;
    private readonly IPurchaseReturnService _purchaseReturns;
    private readonly ICustomerService _customers;

    /// <summary>Pump sales post to the walk-in / cash customer.</summary>
    private const int WalkInCustomerId = 1;

    /// <summary>Settings key — loyalty points a customer earns per litre of fuel sold.</summary>
    public const string LoyaltyPointsPerLiterSetting = "FuelStation.LoyaltyPointsPerLiter";

    /// <summary>Settings key — value of one loyalty point when redeemed.</summary>
    public const string LoyaltyPointValueSetting = "FuelStation.LoyaltyPointValue";

    private const int DefaultOverdueDays = 30;

    /// <summary>Settings key — hash of the manager PIN.</summary>
    public const string ManagerPinSetting = "FuelStation.ManagerPinHash";

    /// <summary>Settings key — bool; automatically send the daily summary.</summary>
    public const string AutoSendSummarySetting = "FuelStation.AutoSendDailySummary";

    /// <summary>Settings key — the date of the last daily summary sent.</summary>
    private const string SummarySentForSetting = "FuelStation.DailySummarySentFor";

    /// <summary>Tank dips post their unexplained loss here.</summary>
    public const string DipLossAccountCode = "5391";

    public PumpOperationsService(
        RetailPosDbContext db, ISalesService sales, IFuelStationService fuel,
        ISystemSettingsService settings, IWhatsAppService whatsApp, ISmsService sms,
        IStockService stock, IPurchaseReturnService purchaseReturns, ICustomerService customers)
    {
        _db = db;
        _sales = sales;
        _fuel = fuel;
        _settings = settings;
        _whatsApp = whatsApp;
        _sms = sms;
        _stock = stock;
        _purchaseReturns = purchaseReturns;
        _customers = customers;
    }

    // ---------- shift cash drops ----------

    public async Task<int> RecordCashMovementAsync(CreateShiftCashMovementDto dto, CancellationToken ct = default)
    {
        if (dto.Amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        if (!Enum.TryParse<ShiftCashMovementKind>(dto.Kind, out var kind))
            throw new InvalidOperationException("Choose Safe Drop or Bank Deposit.");

        var shift = await _db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
                    ?? throw new KeyNotFoundException($"Shift {dto.ShiftSessionId} not found.");
        if (shift.Status != ShiftStatus.Open)
            throw new InvalidOperationException("This shift is already closed - cash can only be dropped or deposited from an open shift.");

        var movedAt = dto.MovedAt ?? DateTime.Now;
        // Only deposits post a journal, so only deposits need the period of the movement's time to be
        // open; safe drops are recorded without that check.
        if (kind == ShiftCashMovementKind.Deposited)
            await _db.EnsurePeriodOpenAsync(movedAt, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var movement = new ShiftCashMovement
        {
            ShiftSessionId = dto.ShiftSessionId,
            Kind = kind,
            Amount = dto.Amount,
            MoneyAccountId = kind == ShiftCashMovementKind.Deposited ? dto.MoneyAccountId : null,
            SlipNo = string.IsNullOrWhiteSpace(dto.SlipNo) ? null : dto.SlipNo.Trim(),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            MovedAt = movedAt,
            UserId = dto.UserId
        };
        _db.ShiftCashMovements.Add(movement);
        // This save assigns the movement id that DepositVoucher uses for the journal's voucher
        // number.
        await _db.SaveChangesAsync(ct);

        if (kind == ShiftCashMovementKind.Deposited)
        {
            // Move the cash from the Cash account to the chosen bank account.
            var bank = await _db.ResolveMoneyAccountAsync(PaymentMode.Bank, dto.MoneyAccountId, legacyBank: true, ct);
            // The deposit debits the chosen bank account and credits system account 1000 for the
            // same amount, so the journal balances.
            var cash = await _db.GetSystemAccountAsync("1000", ct);
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = DepositVoucher(movement.Id),
                VoucherType = VoucherType.Contra,
                EntryDate = movedAt,
                Description = $"Cash deposited to bank from shift #{dto.ShiftSessionId}"
                              + (movement.SlipNo == null ? "" : $" (slip {movement.SlipNo})"),
                Lines = new List<JournalEntryLine>
                {
                    new() { AccountId = bank.Id, DebitAmount = dto.Amount, CreditAmount = 0 },
                    new() { AccountId = cash.Id, DebitAmount = 0, CreditAmount = dto.Amount }
                }
            });
            await _db.SaveChangesAsync(ct);
        }

        // The movement row and its journal commit together; if the journal step fails, the
        // movement is not kept either.
        await tx.CommitAsync(ct);
        return movement.Id;
    }

    /// <summary>Voucher number of a deposit's journal, derived from the movement id.</summary>
    private static string DepositVoucher(int id) => $"JV-DEP-{id:D6}";

    public async Task<IReadOnlyList<ShiftCashMovementDto>> GetCashMovementsAsync(int shiftSessionId, CancellationToken ct = default)
    {
        var rows = await _db.ShiftCashMovements.AsNoTracking()
            .Where(m => m.ShiftSessionId == shiftSessionId)
            .OrderBy(m => m.MovedAt)
            .ToListAsync(ct);
        var accountIds = rows.Where(r => r.MoneyAccountId.HasValue).Select(r => r.MoneyAccountId!.Value).Distinct().ToList();
        var accounts = await _db.Accounts.AsNoTracking().Where(a => accountIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        var userIds = rows.Select(r => r.UserId).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return rows.Select(r => new ShiftCashMovementDto(
            r.Id, r.ShiftSessionId,
            r.Kind.ToString(), r.Amount,
            r.Kind == ShiftCashMovementKind.Deposited
                ? (r.MoneyAccountId.HasValue && accounts.TryGetValue(r.MoneyAccountId.Value, out var n) ? n : "Bank")
                : null,
            r.SlipNo, r.Notes, r.MovedAt,
            users.GetValueOrDefault(r.UserId, string.Empty))).ToList();
    }

    public async Task DeleteCashMovementAsync(int id, CancellationToken ct = default)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var movement = await _db.ShiftCashMovements.FirstOrDefaultAsync(m => m.Id == id, ct)
                       ?? throw new KeyNotFoundException($"Cash movement {id} not found.");
        // Deleting is refused when the movement's own date falls in a closed period, including
        // safe drops.
        await _db.EnsurePeriodOpenAsync(movement.MovedAt, ct);

        if (movement.Kind == ShiftCashMovementKind.Deposited)
        {
            // A bank deposit is a posted transfer journal - remove it.
            var voucher = DepositVoucher(movement.Id);
            // The payment mode passed to the journal removal is chosen by whether the movement has
            // a money account id.
            var bankMode = movement.MoneyAccountId.HasValue ? PaymentMode.Bank : PaymentMode.Cash;
            _db.RemoveJournal(await _db.FindJournalAsync(voucher, ct));
        }
        // The journal is removed before the movement inside one transaction, so neither disappears
        // on its own.
        _db.ShiftCashMovements.Remove(movement);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    // ---------- attendant cash accountability ----------

    /// <summary>Voucher journal of a closed shift's variance.</summary>
    private static string ShiftVarianceVoucher(int shiftSessionId) => $"JV-V-{shiftSessionId:D6}";

#if LEGACY_DUPLICATE // other shift model (ClosingCash, TotalCashSales); PumpOperationsService.RatesPricesAndShiftVariances.cs lists the variances
    public async Task<IReadOnlyList<ShiftVarianceToPostDto>> GetUnpostedShiftVariancesAsync(CancellationToken ct = default)
    {
        // Only closed shifts with a closing count and an assigned user can carry a variance;
        // shifts that balance exactly are filtered out in the database.
        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.Status == ShiftStatus.Closed && s.ClosingCash.HasValue && s.UserId != null)
            .Where(s => ((s.ClosingCash!.Value - s.OpeningCash) - s.TotalCashSales) - 0m != 0m)
            .OrderBy(s => s.ClosedAt)
            .ToListAsync(ct);
        if (shifts.Count == 0) return Array.Empty<ShiftVarianceToPostDto>();

        var ids = shifts.Select(s => s.Id).ToList();

        // Shortages already settled - seeing both numbers stops a double settlement by the cashier.
        var shortSettled = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.ShiftSessionId != null && ids.Contains(e.ShiftSessionId!.Value)
                        && (e.Kind == AttendantCashEntryKind.Recovery || e.Kind == AttendantCashEntryKind.WriteOff))
            .GroupBy(e => e.ShiftSessionId!.Value)
            .Select(g => new { Shift = g.Key, Amount = g.Sum(e => e.Amount) })
            .ToDictionaryAsync(x => x.Shift, x => x.Amount, ct);

        // Shifts already posted - those rows are history.
        var posted = await _db.JournalEntries.AsNoTracking()
            .Where(j => j.SaleId == null && j.PurchaseId == null && j.ExpenseId == null && j.SupplierPaymentId == null
                        && j.VoucherNo.StartsWith("JV-V-"))
            .Select(j => j.VoucherNo)
            .ToListAsync(ct);
        // The voucher number is rebuilt per shift id and compared exactly, so a prefix match on
        // another shift's number cannot mark this one as posted.
        var postedShifts = new HashSet<int>();
        foreach (var shiftId in ids)
            if (posted.Contains(ShiftVarianceVoucher(shiftId))) postedShifts.Add(shiftId);

        var userIds = shifts.Where(s => s.UserId != null).Select(s => s.UserId!.Value).Distinct().ToList();
        var userNames = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var list = new List<ShiftVarianceToPostDto>();
        foreach (var s in shifts)
        {
            // Positive means the drawer held more than expected (surplus); zero variances are
            // already excluded by the query, so anything else is a shortage.
            var variance = (s.ClosingCash!.Value - s.OpeningCash) - s.TotalCashSales;
            // Shifts whose JV-V- voucher already exists have been posted and are skipped.
            if (postedShifts.Contains(s.Id)) continue;
            var isSurplus = variance > 0;
            // Settled amounts are reported only for shortages; a surplus always shows 0.
            var settled = !isSurplus && shortSettled.TryGetValue(s.Id, out var settledAmt) ? settledAmt : 0m;
            list.Add(new ShiftVarianceToPostDto(
                s.Id, s.UserId!.Value, userNames.GetValueOrDefault(s.UserId!.Value, "(unassigned)"),
                s.OpeningTime,
                isSurplus ? "Surplus" : "Short",
                isSurplus ? variance : -variance,
                settled,
                $"{(isSurplus ? "Surplus" : "Cash shortage")} - {(userNames.GetValueOrDefault(s.UserId!.Value, "(unassigned)"))} / {s.OpeningTime:dd MMM yyyy}"));
        }
        return list;
    }
#endif

    public Task PostShiftVarianceAsync(int shiftSessionId, CancellationToken ct = default)
        => AttendantCashPosting.PostShiftVarianceAsync(_db, shiftSessionId, ct);

    public async Task RecordAttendantSettlementAsync(AttendantSettlementDto dto, CancellationToken ct = default)
    {
        if (dto.Amount <= 0)
            throw new InvalidOperationException("The amount must be greater than zero.");
        var kind = dto.Kind switch
        {
            "Recovery" => AttendantCashEntryKind.Recovery,
            "WriteOff" => AttendantCashEntryKind.WriteOff,
            _ => throw new InvalidOperationException("Choose Recovery or Write-off.")
        };
        // The cap is the attendant's current outstanding balance from GetAttendantBalancesAsync;
        // an attendant with no balance row owes 0, so any positive amount is refused.
        var owed = (await GetAttendantBalancesAsync(ct)).FirstOrDefault(b => b.UserId == dto.UserId)?.Balance ?? 0m;
        if (dto.Amount > owed)
            throw new InvalidOperationException($"This attendant owes {owed:N2} - more than that can't be recovered or written off.");

        // With no date given, the entry is dated now, and that date must fall in an open
        // accounting period.
        var date = dto.Date ?? DateTime.Now;
        await _db.EnsurePeriodOpenAsync(date, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var entry = new AttendantCashEntry
        {
            UserId = dto.UserId,
            Kind = kind,
            Amount = dto.Amount,
            EntryDate = date,
            Notes = dto.Notes
        };
        _db.AttendantCashEntries.Add(entry);
        await _db.SaveChangesAsync(ct);

        // The voucher number needs the generated id, which is why the entry is saved once before
        // it is built. Example: a recovery with id 42 gives JV-ATR-000042.
        entry.VoucherNo = (kind == AttendantCashEntryKind.Recovery ? "JV-ATR-" : "JV-ATW-") + entry.Id.ToString("D6");

        // Both recovery and write-off credit the attendant receivable; only the debit side
        // differs.
        var receivable = await _db.GetSystemAccountAsync("1150", ct);
        Account debit;
        if (kind == AttendantCashEntryKind.Recovery)
            debit = await _db.ResolveMoneyAccountAsync(
                DbContextMoneyAccountExtensions.ParsePaymentMode(dto.PaymentMode),
                dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId,
                legacyBank: dto.PaymentMode is "Bank" or "Cheque", ct);
        else
            debit = await _db.GetSystemAccountAsync("5100", ct); // write-off: a shop loss

        var attendant = await _db.Users.AsNoTracking().Where(u => u.Id == dto.UserId)
            .Select(u => u.FullName).FirstOrDefaultAsync(ct) ?? "attendant";
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = entry.VoucherNo,
            VoucherType = kind == AttendantCashEntryKind.Recovery ? VoucherType.Receipt : VoucherType.Journal,
            EntryDate = date,
            Description = (kind == AttendantCashEntryKind.Recovery
                ? "Cash shortage recovered from " : "Cash shortage written off - ") + attendant,
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = debit.Id, DebitAmount = dto.Amount, CreditAmount = 0 },
                new() { AccountId = receivable.Id, DebitAmount = 0, CreditAmount = dto.Amount }
            }
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

#if LEGACY_DUPLICATE // other shift model (ClosingCash, carried-over shortage) and DTO; PumpOperationsService.AttendantBalances.cs sums the attendant entries
    public async Task<IReadOnlyList<AttendantBalanceDto>> GetAttendantBalancesAsync(CancellationToken ct = default)
    {
        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.Status == ShiftStatus.Closed && s.ClosingCash.HasValue && s.UserId != null)
            .Select(s => new { s.UserId, s.OpeningCash, s.TotalCashSales, s.ClosingCash, s.CarriedOverShortage })
            .ToListAsync(ct);
        var entries = await _db.AttendantCashEntries.AsNoTracking()
            .Select(e => new { e.UserId, e.Kind, e.Amount })
            .ToListAsync(ct);
        var users = await _db.Users.AsNoTracking().Select(u => new { u.Id, u.FullName }).ToListAsync(ct);
        // Despite the name, this holds the total of all Recovery entries per user, not the most
        // recent one; users with none get null in the result.
        var lastRecovery = entries.Where(e => e.Kind == AttendantCashEntryKind.Recovery)
            .GroupBy(e => e.UserId).Select(g => new { UserId = g.Key, Amount = g.Sum(e => e.Amount) })
            .ToDictionary(x => x.UserId, x => x.Amount);

        var rows = new List<AttendantBalanceDto>();
        foreach (var u in users)
        {
            var userShifts = shifts.Where(s => s.UserId == u.Id).OrderBy(s => s.Id).ToList();
            // A shift's cash result is closing minus opening minus cash sales, less any shortage
            // carried over from it, summed across all of the user's closed shifts.
            var ledger = userShifts.Sum(s => (s.ClosingCash!.Value - s.OpeningCash)
                                             - s.TotalCashSales - (s.CarriedOverShortage ?? 0m));
            var recovered = entries.Where(e => e.UserId == u.Id
                    && (e.Kind == AttendantCashEntryKind.Recovery || e.Kind == AttendantCashEntryKind.WriteOff))
                .Sum(e => e.Amount);
            // Ledger is negative when the attendant was short, so negating it gives what is owed;
            // recoveries and write-offs then reduce it. Example: a shift short by 50 gives ledger
            // -50, and a 20 recovery leaves a balance of 30.
            var balance = -ledger - recovered;
            // Users who are exactly square are left out, so only attendants with something
            // outstanding or in surplus are listed.
            if (balance == 0) continue;
            rows.Add(new AttendantBalanceDto(u.Id, u.FullName, balance,
                lastRecovery.TryGetValue(u.Id, out var r) ? r : null));
        }
        // The largest balances come first, whether they are shortages or surpluses.
        return rows.OrderByDescending(r => Math.Abs(r.Balance)).ToList();
    }
#endif

    public async Task<IReadOnlyList<AttendantCashEntryDto>> GetAttendantStatementAsync(int userId, CancellationToken ct = default)
    {
        // Ordering by date and then by id keeps the running balance stable when several entries
        // share a date.
        var entries = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.UserId == userId).OrderBy(e => e.EntryDate).ThenBy(e => e.Id).ToListAsync(ct);
        decimal running = 0m;
        var list = new List<AttendantCashEntryDto>();
        foreach (var e in entries)
        {
            // Excess raises the running figure and Recovery or WriteOff lower it; any other kind
            // leaves it unchanged but still appears as a row.
            running += e.Kind switch
            {
                AttendantCashEntryKind.Excess => e.Amount,
                AttendantCashEntryKind.Recovery or AttendantCashEntryKind.WriteOff => -e.Amount,
                _ => 0m
            };
            list.Add(new AttendantCashEntryDto(e.Id, e.EntryDate, e.Kind.ToString(), e.ShiftSessionId,
                e.Amount, running, e.VoucherNo, e.Notes));
        }
        return list;
    }

    // ---------- meter replacement ----------

#if LEGACY_DUPLICATE // shorter version; PumpOperationsService.MeterReplacement.cs is built
    public async Task ReplaceMeterAsync(ReplaceMeterDto dto, CancellationToken ct = default)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        decimal closeBill;
        decimal closeLitres;
        try
        {
            // Closing the old meter first yields the final bill and litres, which are stored on
            // the replacement record.
            var closing = await _fuel.MakeNozzleAvailableAsync(dto.NozzleId, dto.OldClosingMeter, ct);
            closeBill = closing.Bill;
            closeLitres = closing.Litres;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("is not issued"))
        {
            throw new InvalidOperationException(
                "A meter can only be replaced on an issued nozzle - this one is already sitting idle. " +
                "Use Nozzle Opening / Closing to correct the readings instead.");
        }
        // The new meter reading is created in the same transaction as the old meter's closing, so
        // a failure leaves the nozzle unchanged.
        await _fuel.CreateNozzleMeterAsync(dto.NozzleId, dto.NewOpeningMeter, dto.SaleDate, ct);
        _db.NozzleMeterReplacements.Add(new NozzleMeterReplacement
        {
            NozzleId = dto.NozzleId,
            OldReading = dto.OldClosingMeter,
            NewReading = dto.NewOpeningMeter,
            ReplacedOn = DateTime.Now,
            Reason = string.IsNullOrWhiteSpace(dto.Reason) ? null : dto.Reason.Trim(),
            UserId = dto.UserId,
            FinalBill = closeBill,
            FinalLitres = closeLitres
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }
#endif

    // ---------- fuel product pricing ----------

#if LEGACY_DUPLICATE // other version (ShiftOperationsQueries); PumpOperationsService.RatesPricesAndShiftVariances.cs is built
    public Task<IReadOnlyList<FuelProductPriceDto>> GetFuelProductPricesAsync(CancellationToken ct = default)
        => ShiftOperationsQueries.GetFuelProductPricesAsync(_db, ct);
#endif
}
