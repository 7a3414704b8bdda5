using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Cash-drawer shifts: one open shift per terminal and one per user. The expected cash is worked
/// out from the rows timestamped inside the shift's window, and closing books any difference
/// against the counted cash.
/// </summary>
public class ShiftService(RetailPosDbContext db, ISystemSettingsService settingsService) : IShiftService
{
    public async Task<int> OpenShiftAsync(OpenShiftRequest request, CancellationToken ct = default)
    {
        // Shifts are owned by real shop users (Users table). A login without a Users row
        // cannot open a shift.
        var openerExists = await db.Users.AsNoTracking().AnyAsync(u => u.Id == request.UserId, ct);
        if (!openerExists)
        {
            throw new InvalidOperationException(
                "The vendor/developer login cannot open a shift because it is not a real user account. " +
                "Sign in as a shop user (create one under Administration > Users) and open the shift from there.");
        }

        // At most one open shift per terminal (computer). On a multi-computer setup each
        // computer opens its own shift; a computer that already has an open shift must be closed first.
        var terminalAlreadyOpen = await db.ShiftSessions
            .FirstOrDefaultAsync(s => s.TerminalId == request.TerminalId && s.Status == ShiftStatus.Open, ct);
        // The terminal is checked before the user, so a user who already has this terminal open
        // gets the terminal message.
        if (terminalAlreadyOpen is not null)
        {
            throw new InvalidOperationException(
                $"Terminal {request.TerminalId} already has an open shift (Id={terminalAlreadyOpen.Id}). " +
                "Close it before opening a new one.");
        }

        // A person can only be in one place at a time: one open shift per user/attendant.
        var userAlreadyHasOpenShift = await db.ShiftSessions
            .FirstOrDefaultAsync(s => s.UserId == request.UserId && s.Status == ShiftStatus.Open, ct);
        if (userAlreadyHasOpenShift is not null)
        {
            // If the terminal row is missing, the message falls back to the terminal id.
            var openOnComputer = await db.Terminals.AsNoTracking()
                .Where(t => t.Id == userAlreadyHasOpenShift.TerminalId).Select(t => t.Name).FirstOrDefaultAsync(ct);
            throw new InvalidOperationException(
                $"You already have an open shift (#{userAlreadyHasOpenShift.Id}) on the computer " +
                $"'{openOnComputer ?? userAlreadyHasOpenShift.TerminalId.ToString()}'. " +
                "Close that shift on that computer first (Close Shift), or ask a manager.");
        }

        var shift = new ShiftSession
        {
            TerminalId = request.TerminalId,
            UserId = request.UserId,
            OpeningCash = request.OpeningCash,
            OpenedAt = DateTime.Now,
            Status = ShiftStatus.Open
        };

        db.ShiftSessions.Add(shift);
        await db.SaveChangesAsync(ct);
        // The id is filled in by SaveChangesAsync.
        return shift.Id;
    }

    /// <summary>
    /// Builds the cash summary for one shift. Any row with a null TerminalId counts toward every
    /// terminal's shift that covers its date. Throws KeyNotFoundException for an unknown id.
    /// </summary>
    public Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, CancellationToken ct = default)
        => GetShiftSummaryAsync(shiftSessionId, null, ct);

    private async Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, DateTime? windowEndOverride, CancellationToken ct)
    {
        var shift = await db.ShiftSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");

        // For a closed shift the figures freeze at the moment it was closed (its ClosedAt);
        // an open shift still rolls forward until it closes.
        var windowEnd = windowEndOverride ?? shift.ClosedAt ?? DateTime.Now;

        // Cash actually taken over the counter on this shift's posted invoices: cash and partial
        // invoices, plus split invoices recorded without payment rows.
        var totalSales = await db.SalesInvoices
            .Where(s => s.ShiftSessionId == shift.Id && s.Status == SalesInvoiceStatus.Posted
                        && (s.PaymentMode == PaymentMode.Cash || s.PaymentMode == PaymentMode.Partial
                            || (s.PaymentMode == PaymentMode.Split && !s.Payments.Any())))
            .SumAsync(s => (decimal?)(s.AmountPaid - s.ChangeGiven), ct) ?? 0m;

        // Split invoices with payment rows: only their cash part counts.
        var splitCashSales = await db.SalesInvoices
            .Where(s => s.ShiftSessionId == shift.Id && s.Status == SalesInvoiceStatus.Posted
                        && s.PaymentMode == PaymentMode.Split && s.Payments.Any())
            .SumAsync(s => (decimal?)(s.Payments.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount) - s.ChangeGiven), ct) ?? 0m;
        // For each split invoice with payment rows, the cash rows minus the change given are
        // counted. Example: cash 80 and card 20 with change 5 adds 75.
        totalSales += splitCashSales;

        // Cash settlements collected from customers at this terminal during the shift.
        var cashFromCustomers = await db.CustomerPayments
            .Where(p => p.PaymentMode == PaymentMode.Cash && p.PaymentDate >= shift.OpenedAt
                        && p.PaymentDate <= windowEnd
                        && (p.TerminalId == shift.TerminalId || p.TerminalId == null))
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        // Cash paid to suppliers from this terminal during the shift.
        var cashToSuppliers = await db.SupplierPayments
            .Where(p => p.PaymentMode == PaymentMode.Cash && p.PaymentDate >= shift.OpenedAt
                        && p.PaymentDate <= windowEnd
                        && (p.TerminalId == shift.TerminalId || p.TerminalId == null))
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        // From here on, totalSales is the running total of all cash into the drawer, not just
        // sales. Customer settlements, voucher receipts and bank or wallet transfers are all added
        // to it.
        totalSales += cashFromCustomers;

        // Voucher receipts (cash in) and payments (cash out) by this terminal during the shift.
        var cashVoucherReceipts = await db.AccountVouchers
            .Where(v => v.Direction == AccountVoucherDirection.Receipt && v.PaymentMode == PaymentMode.Cash
                        && v.VoucherDate >= shift.OpenedAt && v.VoucherDate <= windowEnd
                        && (v.TerminalId == shift.TerminalId || v.TerminalId == null))
            .SumAsync(v => (decimal?)v.Amount, ct) ?? 0m;
        var cashVoucherPayments = await db.AccountVouchers
            .Where(v => v.Direction == AccountVoucherDirection.Payment && v.PaymentMode == PaymentMode.Cash
                        && v.VoucherDate >= shift.OpenedAt && v.VoucherDate <= windowEnd
                        && (v.TerminalId == shift.TerminalId || v.TerminalId == null))
            .SumAsync(v => (decimal?)v.Amount, ct) ?? 0m;
        totalSales += cashVoucherReceipts;

        // Approved cash refunds: those recorded by a user count when this shift's user made them
        // within the shift window; older ones without a creator fall back to the original invoice's shift.
        var shiftUserId = shift.UserId;
        // Rows with a creator are matched by user and date, not by terminal. Rows without a
        // creator are matched only by the original invoice's shift, whatever their date.
        var cashRefunds = await db.SalesReturns
            .Where(r => r.RefundMode == RefundMode.Cash && r.ApprovalStatus == ApprovalStatus.Approved
                        && (r.CreatedByUserId != null
                            ? r.CreatedByUserId == shiftUserId && r.ReturnDate >= shift.OpenedAt && r.ReturnDate <= windowEnd
                            : r.OriginalSalesInvoice.ShiftSessionId == shift.Id))
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;
        // Approved cash refunds reduce the cash in, not the expenses.
        totalSales -= cashRefunds;

        var totalPurchases = await db.PurchaseInvoices
            .Where(p => p.PaymentMode == PaymentMode.Cash && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                        && (p.TerminalId == shift.TerminalId || p.TerminalId == null))
            .SumAsync(p => (decimal?)p.PaidAmount, ct) ?? 0m;

        // Split purchase invoices: only their cash part leaves the drawer.
        var splitCashPurchases = await db.PurchaseInvoices
            .Where(p => p.PaymentMode == PaymentMode.Split && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                        && (p.TerminalId == shift.TerminalId || p.TerminalId == null))
            .SumAsync(p => (decimal?)p.Payments.Where(x => x.Mode == PaymentMode.Cash).Sum(x => x.Amount), ct) ?? 0m;
        totalPurchases += splitCashPurchases;
        // Supplier payments count as purchases, while customer payments count as cash in.
        totalPurchases += cashToSuppliers;

        var totalExpenses = await db.Expenses
            .Where(e => e.PaymentMode == PaymentMode.Cash
                        && e.ExpenseDate >= shift.OpenedAt && e.ExpenseDate <= windowEnd
                        && (e.TerminalId == shift.TerminalId || e.TerminalId == null))
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        // Salaries paid in cash from this terminal during the shift.
        var cashPayrollPaid = await db.SalaryPayments
            .Where(s => s.Status == SalaryPaymentStatus.Paid && s.PaymentMode == "Cash" && s.PaidDate != null
                        && s.PaidDate >= shift.OpenedAt && s.PaidDate <= windowEnd
                        && (s.TerminalId == shift.TerminalId || s.TerminalId == null))
            .SumAsync(s => (decimal?)s.NetSalary, ct) ?? 0m;
        // Cash payroll and cash voucher payments count as expenses.
        totalExpenses += cashPayrollPaid;
        totalExpenses += cashVoucherPayments;

        // Cash taken out of the drawer during the shift.
        var cashDrops = await db.ShiftCashMovements
            .Where(m => m.ShiftSessionId == shift.Id)
            .SumAsync(m => (decimal?)m.Amount, ct) ?? 0m;

        // Non-voided cash-to-bank transfers dated inside the window are counted with the drops, so
        // they lower the expected cash.
        var transfersOut = await db.MoneyTransfers
            .Where(t => !t.IsVoided && t.TransferDate >= shift.OpenedAt && t.TransferDate <= windowEnd
                        && t.Kind == MoneyTransferKind.CashToBank)
            .SumAsync(t => (decimal?)t.Amount, ct) ?? 0m;
        cashDrops += transfersOut;

        var transfersIn = await db.MoneyTransfers
            .Where(t => !t.IsVoided && t.TransferDate >= shift.OpenedAt && t.TransferDate <= windowEnd
                        && (t.Kind == MoneyTransferKind.BankToCash || t.Kind == MoneyTransferKind.WalletToCash))
            .SumAsync(t => (decimal?)t.Amount, ct) ?? 0m;
        // Bank-to-cash and wallet-to-cash transfers in the window add to the cash in.
        totalSales += transfersIn;

        // Example: opening 500 + cash in 1,200 - purchases 300 - expenses 100 - drops 200 gives
        // 1,100 expected in the drawer.
        var expectedClosingCash = shift.OpeningCash + totalSales - totalPurchases - totalExpenses - cashDrops;
        var respondingUser = await db.Users.AsNoTracking().Where(u => u.Id == shift.UserId).Select(u => u.FullName).FirstOrDefaultAsync(ct);

        return new ShiftSummaryDto(
            shift.Id,
            shift.OpenedAt,
            shift.OpeningCash,
            totalSales,
            totalPurchases,
            totalExpenses,
            expectedClosingCash,
            cashDrops,
            shift.UserId,
            respondingUser);
    }

    public async Task CloseShiftAsync(CloseShiftRequest request, CancellationToken ct = default)
    {
        var shift = await db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == request.ShiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {request.ShiftSessionId} not found.");

        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("Shift is already closed.");

        // Optional backdating: the close may be attributed to a chosen moment instead of now.
        // It may not lie more than 5 minutes in the future nor before the shift opened.
        if (request.ClosedAt is { } closedAtOverride)
        {
            // Up to 5 minutes ahead of the local clock is allowed.
            if (closedAtOverride > DateTime.Now.AddMinutes(5))
                throw new InvalidOperationException("The date/time can't be in the future.");
            if (closedAtOverride < shift.OpenedAt)
                throw new InvalidOperationException(
                    $"The date/time must be after the shift opened ({shift.OpenedAt:dd-MMM-yyyy HH:mm}).");
        }

        // Persist the expected closing cash and the actual counted cash
        var closedAt = request.ClosedAt ?? DateTime.Now;
        var shiftSummary = await GetShiftSummaryAsync(shift.Id, closedAt, ct);
        shift.ClosingCashExpected = shiftSummary.ExpectedClosingCash;
        shift.ClosingCashCounted = request.ClosingCashCounted;
        // The summary above was read with its window ending at the close time.
        shift.ClosedAt = closedAt;
        shift.Status = ShiftStatus.Closed;
        await db.SaveChangesAsync(ct);

        // Post the cash short/over journal after the shift is persisted. If the accounting
        // period is locked (or accounts aren't seeded), the JV can't be written now - the close is
        // kept and the variance stays on the shift row.
        if (shift.CashVariance is { } shortVariance && Math.Round(shortVariance, 2) != 0)
        {
            // Only InvalidOperationException is swallowed. Any other failure propagates, but the
            // shift is already saved as closed.
            try { await PostCashShortOverAsync(shift, shortVariance, ct); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Posts the shift's cash short/over as a journal voucher. Short: Cash Short &amp; Over ("5397")
    /// is debited and Cash in Hand ("1000") credited; over flips both sides. Nothing is posted if
    /// the shift's voucher already exists.
    /// </summary>
    private async Task PostCashShortOverAsync(ShiftSession shift, decimal variance, CancellationToken ct)
    {
        const string VoucherPrefix = "JV-SHV-";
        // Example: shift 42 gives "JV-SHV-000042". Ids above 999999 simply get more digits.
        var voucherNo = VoucherPrefix + shift.Id.ToString("D6");

        // Idempotent - a reprocessed close must not duplicate the voucher.
        if (await db.JournalEntries.AnyAsync(j => j.VoucherNo == voucherNo, ct)) return;

        // This check runs before anything is added to the context, so a failure leaves nothing
        // pending for a later save.
        await db.EnsurePeriodOpenAsync(shift.ClosedAt ?? DateTime.Now, ct);

        var cash = await db.GetSystemAccountAsync("1000", ct);
        var shortOverAccount = await db.GetSystemAccountAsync("5397", ct);

        // Rounding uses the decimal default, ties to even. Example: a variance of -12.345 gives an
        // amount of 12.34, booked as short.
        var amount = Math.Abs(Math.Round(variance, 2));
        // A negative variance means the drawer is short. Zero never gets here, because the caller
        // skips values that round to 0.
        var isShort = variance < 0;
        // Both lines carry the same amount on opposite sides, so the voucher balances.
        db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = voucherNo,
            VoucherType = VoucherType.Journal,
            EntryDate = shift.ClosedAt ?? DateTime.Now,
            Description = $"Shift #{shift.Id} cash {(isShort ? "short" : "over")} at close",
            Lines = new List<JournalEntryLine>
            {
                new() { AccountId = shortOverAccount.Id, DebitAmount = isShort ? amount : 0, CreditAmount = isShort ? 0 : amount },
                new() { AccountId = cash.Id, DebitAmount = isShort ? 0 : amount, CreditAmount = isShort ? amount : 0 }
            }
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null when the terminal has no open shift. OpenShiftAsync keeps it to at most one.
    /// </summary>
    public async Task<int?> GetOpenShiftIdForTerminalAsync(int terminalId, CancellationToken ct = default)
    {
        return await db.ShiftSessions
            .Where(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Open)
            .Select(s => (int?)s.Id)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<ShiftHistoryItemDto>> GetShiftHistoryAsync(DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default)
    {
        var query = db.ShiftSessions.AsNoTracking()
            .Include(s => s.Terminal)
            .Include(s => s.User)
            .AsQueryable();

        if (fromDate.HasValue)
            query = query.Where(s => s.OpenedAt >= fromDate.Value);

        // Only the date part of toDate is used. Example: 10 Mar 15:30 becomes the bound 11 Mar
        // 00:00. fromDate keeps its time of day.
        if (toDate.HasValue)
            query = query.Where(s => s.OpenedAt < toDate.Value.Date.AddDays(1)); // Inclusive of the whole day

        var shifts = await query.OrderByDescending(s => s.OpenedAt).ToListAsync(ct);

        // "Closed by" = whoever last modified a closed shift, which can differ from whoever
        // opened it.
        var closedByUserIds = shifts
            .Where(s => s.Status == ShiftStatus.Closed && s.ModifiedByUserId.HasValue)
            .Select(s => s.ModifiedByUserId!.Value)
            .Distinct()
            .ToList();
        var closedByUserNames = await db.Users.AsNoTracking()
            .Where(u => closedByUserIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return shifts.Select(s =>
        {
            // This is null when the modifier's name matches the opener's, or when the modifier is
            // not in the looked-up closed-shift users.
            var closedByName = s.ModifiedByUserId is { } closedByUserId
                               && closedByUserNames.TryGetValue(closedByUserId, out var name) && name != s.User?.FullName
                ? name
                : null;
            return new ShiftHistoryItemDto(
                s.Id,
                s.Terminal?.Name ?? string.Empty,
                s.User?.FullName ?? string.Empty,
                s.OpenedAt, s.ClosedAt, s.OpeningCash, s.ClosingCashExpected, s.ClosingCashCounted, s.CashVariance,
                s.Status.ToString(), closedByName);
        }).ToList();
    }

    /// <summary>
    /// Per-user totals over closed shifts opened in the range, sorted by total absolute variance,
    /// largest first. A null variance counts as 0.
    /// </summary>
    public async Task<IReadOnlyList<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Inclusive end of the chosen "To" day.
        var toDateInclusive = toDate.Date.AddDays(1);

        var shifts = await db.ShiftSessions.AsNoTracking()
            .Include(s => s.User)
            .Where(s => s.Status == ShiftStatus.Closed && s.OpenedAt >= fromDate && s.OpenedAt < toDateInclusive)
            .Select(s => new { s.Id, s.UserId, UserName = s.User != null ? s.User.FullName : string.Empty, s.CashVariance, s.OpenedAt })
            .ToListAsync(ct);

        // With no shifts, the readings query is skipped.
        if (shifts.Count == 0) return [];

        // Liters dispensed per shift from the nozzles' closing and opening meter readings,
        // less test liters.
        var shiftIds = shifts.Select(s => s.Id).ToList();
        // Readings with no closing value are left out. A shift with no usable readings counts 0
        // liters. Example: a reading from 1,000 to 1,250 with 5 test liters gives 245.
        var litersPerShift = await db.NozzleShiftReadings.AsNoTracking()
            .Where(r => shiftIds.Contains(r.ShiftSessionId) && r.ClosingReading != null)
            .GroupBy(r => r.ShiftSessionId)
            .Select(g => new { ShiftSessionId = g.Key, Liters = g.Sum(r => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters) })
            .ToDictionaryAsync(x => x.ShiftSessionId, x => x.Liters, ct);

        return shifts
            .GroupBy(s => new { s.UserId, s.UserName })
            .Select(g =>
            {
                // Ranked by size, not sign. A short of 30 outranks an over of 20.
                var worst = g.OrderByDescending(s => Math.Abs(s.CashVariance ?? 0m)).First();
                return new AttendantAccountabilityRowDto(
                    g.Key.UserId,
                    g.Key.UserName,
                    g.Count(),
                    g.Sum(s => litersPerShift.GetValueOrDefault(s.Id)),
                    g.Sum(s => s.CashVariance ?? 0m),
                    g.Sum(s => Math.Abs(s.CashVariance ?? 0m)),
                    worst.CashVariance ?? 0m,
                    worst.OpenedAt);
            })
            .OrderByDescending(r => r.TotalAbsoluteCashVariance)
            .ToList();
    }
}
