using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Common;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Shift lifecycle. <see cref="OpenShiftAsync"/> enforces one open shift per
/// terminal AND one open shift per user system-wide. <see cref="GetShiftSummaryAsync"/>
/// computes the expected cash the moment it's asked for (always computed,
/// never from a stored summary row).
///
/// Sales are matched by the shift they were rung up under. Other cash
/// payment tables are matched by the shift's time window and by the shift's
/// terminal, or by no terminal at all.
/// </summary>
public class ShiftService : IShiftService
{
    private readonly RetailPosDbContext _db;
    private readonly ISystemSettingsService _settingsService;
    private readonly IFuelStationService _fuelStationService;

    public ShiftService(RetailPosDbContext db, ISystemSettingsService settingsService, IFuelStationService fuelStationService)
    {
        _db = db;
        _settingsService = settingsService;
        _fuelStationService = fuelStationService;
    }

    public async Task<int> OpenShiftAsync(OpenShiftRequest request, CancellationToken ct = default)
    {
        // A shift row's UserId is a FK to the real Users table, so a login
        // with no Users row would fail at SaveChanges with a foreign-key
        // error. Catch it up front with a sensible message instead.
        var userExists = await _db.Users
            .AsNoTracking()
            .AnyAsync(u => u.Id == request.UserId, ct);
        // The check runs before any shift query, so an unknown user gets this message rather than
        // an occupancy error.
        if (!userExists)
        {
            throw new InvalidOperationException("The vendor/developer login cannot open a shift because it is not a real user account. Sign in as a shop user (create one under Administration > Users) and open the shift from there.");
        }

        // The terminal is checked before the user, so when both are busy the terminal message is
        // the one reported.
        var terminalOccupied = await _db.ShiftSessions.FirstOrDefaultAsync(
            s => s.TerminalId == request.TerminalId && s.Status == ShiftStatus.Open, ct);
        if (terminalOccupied is not null)
        {
            throw new InvalidOperationException($"Terminal {request.TerminalId} already has an open shift (Id={terminalOccupied.Id}). Close it before opening a new one.");
        }

        var userOccupied = await _db.ShiftSessions.FirstOrDefaultAsync(
            s => s.UserId == request.UserId && s.Status == ShiftStatus.Open, ct);
        if (userOccupied is not null)
        {
            throw new InvalidOperationException($"This user already has an open shift (Id={userOccupied.Id}) on Terminal {userOccupied.TerminalId}. Close it before opening a shift on another terminal.");
        }

        var shift = new ShiftSession
        {
            TerminalId  = request.TerminalId,
            UserId      = request.UserId,
            OpeningCash = request.OpeningCash,
            OpenedAt    = DateTime.Now,
            Status      = ShiftStatus.Open,
        };

        _db.ShiftSessions.Add(shift);
        await _db.SaveChangesAsync(ct);
        return shift.Id;
    }

    public async Task<ShiftSummaryDto> GetShiftSummaryAsync(int shiftSessionId, CancellationToken ct = default)
    {
        // The row is read untracked, so calling this from CloseShiftAsync does not touch the
        // tracked shift being closed.
        var shift = await _db.ShiftSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");

        // For an open shift the window runs up to the current time, so the result changes as new
        // payments are recorded.
        var windowEnd = shift.ClosedAt ?? DateTime.Now;

        // Sales are matched by the shift they were rung up under, not by
        // terminal or time. A mixed bill without payment rows counts with
        // its whole amount paid.
        var cashSales = await _db.SalesInvoices
            .Where(s => s.ShiftSessionId == shift.Id
                && s.Status == SalesInvoiceStatus.Completed
                && (s.PaymentMode == PaymentModeCode.Cash
                    || s.PaymentMode == PaymentModeCode.Credit
                    || (s.PaymentMode == PaymentModeCode.Mixed && !s.Payments.Any())))
            .SumAsync(s => (decimal?)(s.AmountPaid - s.ChangeGiven), ct) ?? 0m;

        // For a mixed bill with payment rows only its cash part, less the
        // change given, goes into the drawer.
        cashSales += await _db.SalesInvoices
            .Where(s => s.ShiftSessionId == shift.Id
                && s.Status == SalesInvoiceStatus.Completed
                && s.PaymentMode == PaymentModeCode.Mixed
                && s.Payments.Any())
            .SumAsync(s => (decimal?)(s.Payments.Where(p => p.Mode == PaymentModeCode.Cash).Sum(p => p.Amount) - s.ChangeGiven), ct) ?? 0m;

        // Payments with no TerminalId count against every shift whose window contains them, so
        // they can appear in several terminals' summaries.
        var cashReceipts = await _db.CustomerPayments
            .Where(p => p.PaymentMode == PaymentModeCode.Cash
                && p.PaymentDate >= shift.OpenedAt && p.PaymentDate <= windowEnd
                && (p.TerminalId == null || p.TerminalId == shift.TerminalId))
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var cashPurchasePayments = await _db.SupplierPayments
            .Where(p => p.PaymentMode == PaymentModeCode.Cash
                && p.PaymentDate >= shift.OpenedAt && p.PaymentDate <= windowEnd
                && (p.TerminalId == null || p.TerminalId == shift.TerminalId))
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        // Cash purchase invoices reduce this shift's cash drawer.
        var cashPurchaseInvoices = await _db.PurchaseInvoices
            .Where(p => p.PaymentMode == PaymentModeCode.Cash
                && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                && (p.TerminalId == null || p.TerminalId == shift.TerminalId))
            .SumAsync(p => (decimal?)p.PaidAmount, ct) ?? 0m;

        // Only the Cash portion of a mixed purchase invoice reduces this
        // shift's drawer - the card/online part is tracked separately and
        // must never inflate the expected cash total.
        cashPurchaseInvoices += await _db.PurchaseInvoices
            .Where(p => p.PaymentMode == PaymentModeCode.Mixed
                && p.InvoiceDate >= shift.OpenedAt && p.InvoiceDate <= windowEnd
                && (p.TerminalId == null || p.TerminalId == shift.TerminalId))
            .SumAsync(p => (decimal?)p.Payments.Where(pp => pp.Mode == PaymentModeCode.Cash).Sum(pp => pp.Amount), ct) ?? 0m;

        // Only approved refunds handed back as cash reduce the drawer. A
        // return recorded by a known user counts when that user owns this
        // shift and it falls inside the shift's window; a return with no
        // recording user counts against the shift its original bill was
        // rung up under.
        var cashReturns = await _db.SalesReturns
            .Where(r => r.RefundMode == PaymentModeCode.Cash
                && r.ApprovalStatus == ReturnApprovalStatus.Approved
                && (r.CreatedByUserId != null
                    ? r.CreatedByUserId == shift.UserId
                        && r.ReturnDate >= shift.OpenedAt && r.ReturnDate <= windowEnd
                    : r.OriginalSalesInvoice.ShiftSessionId == shift.Id))
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0m;

        var cashExpenses = await _db.Expenses
            .Where(e => e.PaymentMode == PaymentModeCode.Cash
                && e.ExpenseDate >= shift.OpenedAt && e.ExpenseDate <= windowEnd
                && (e.TerminalId == null || e.TerminalId == shift.TerminalId))
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        // Salary PaymentMode is compared as the exact string "Cash", not as a PaymentModeCode. A
        // paid row with no PaidDate is never counted.
        var cashSalaries = await _db.SalaryPayments
            .Where(s => s.Status == SalaryStatus.Paid && s.PaymentMode == "Cash"
                && s.PaidDate != null && s.PaidDate >= shift.OpenedAt && s.PaidDate <= windowEnd
                && (s.TerminalId == null || s.TerminalId == shift.TerminalId))
            .SumAsync(s => (decimal?)s.NetSalary, ct) ?? 0m;

        // Cash handed in or out of the drawer outside any bill is recorded
        // against the shift itself.
        var cashMovements = await _db.ShiftCashMovements
            .Where(m => m.ShiftSessionId == shift.Id)
            .SumAsync(m => (decimal?)m.Amount, ct) ?? 0m;

        // Worked example: opening 100 + sales 500 + receipts 50 - purchase invoices 150 - supplier
        // payments 50 - returns 30 - expenses 20 - salaries 0 - movements 0 = 400.
        var expectedClosingCash = shift.OpeningCash
            + cashSales
            + cashReceipts
            - cashPurchaseInvoices
            - cashPurchasePayments
            - cashReturns
            - cashExpenses
            - cashSalaries
            - cashMovements;

        // The DTO groups totals as net in (sales + receipts - returns), purchases (invoices +
        // supplier payments), and expenses (expenses + salaries). Movements are passed separately.
        return new ShiftSummaryDto(shift.Id, shift.OpenedAt, shift.OpeningCash,
            cashSales + cashReceipts - cashReturns, cashPurchaseInvoices + cashPurchasePayments, cashExpenses + cashSalaries, expectedClosingCash, cashMovements);
    }

    public async Task CloseShiftAsync(CloseShiftRequest request, CancellationToken ct = default)
    {
        var shift = await _db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == request.ShiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {request.ShiftSessionId} not found.");

        // A closed shift cannot be closed again, so expected cash, counted cash and ClosedAt are
        // written only once here.
        if (shift.Status == ShiftStatus.Closed)
        {
            throw new InvalidOperationException("Shift is already closed.");
        }

        // An unsettled fuel nozzle reading or credit slip has no SalesInvoice
        // behind it, so closing over it would lose the fuel sale. By default
        // the close is refused; with the
        // Automation.AllowShiftCloseWithIncompleteNozzleReadings flag on, the
        // shift's fuel is settled automatically instead.
        var skipUnsettledFuelCheck = bool.TryParse(
            await _settingsService.GetValueAsync("Automation.AllowShiftCloseWithIncompleteNozzleReadings", ct),
            out var skipUnsettledFuelCheckValue) && skipUnsettledFuelCheckValue;

        if (!skipUnsettledFuelCheck)
        {
            // Movement is checked before missing closing values because a nozzle whose closing
            // equals its opening has sold nothing and needs no invoice. Only readings that rose
            // and have no SalesInvoiceId block the close.
            var unsettled = await _db.NozzleShiftReadings.AnyAsync(r =>
                r.ShiftSessionId == shift.Id
                && r.ClosingReading != null
                && r.ClosingReading.Value > r.OpeningReading
                && r.SalesInvoiceId == null, ct);
            if (unsettled)
            {
                throw new InvalidOperationException("This shift has fuel nozzle readings that haven't been settled into a sale yet - settle the shift on the Fuel Shift Workflow screen before closing it, or that fuel can never be invoiced.");
            }

            // Every nozzle row for the shift needs a closing value, including unused ones, because
            // the next shift's opening reading is taken from it.
            var nullClosing = await _db.NozzleShiftReadings.AnyAsync(r =>
                r.ShiftSessionId == shift.Id
                && r.ClosingReading == null, ct);
            if (nullClosing)
            {
                throw new InvalidOperationException("This shift has a nozzle reading with no closing value entered yet - enter a closing reading for every nozzle (even one that wasn't used this shift) on the Fuel Shift Workflow screen before closing it.");
            }

            var unsettledCredit = await _db.NozzleCreditSales.AnyAsync(s =>
                s.ShiftSessionId == shift.Id
                && s.SalesInvoiceId == null, ct);
            if (unsettledCredit)
            {
                throw new InvalidOperationException("This shift has credit fuel slips that haven't been settled into a sale yet - settle the shift on the Fuel Shift Workflow screen before closing it, or that credit sale can never be invoiced.");
            }
        }
        else
        {
            // Skipped nozzles (never served this shift) have no meter
            // movement to bill - close them out at their own opening so the
            // next shift's opening reading starts from a real row.
            var skippedReadings = await _db.NozzleShiftReadings
                .Where(r => r.ShiftSessionId == shift.Id && r.ClosingReading == null)
                .ToListAsync(ct);
            if (skippedReadings.Count > 0)
            {
                foreach (var reading in skippedReadings)
                {
                    reading.ClosingReading = reading.OpeningReading;
                }

                // The closings must be saved before the AnyAsync checks below. Those checks query
                // the database, and edits that are only tracked in memory would not be visible to
                // them.
                await _db.SaveChangesAsync(ct);
            }

            // This runs after the skipped rows are closed at their opening, so those rows never
            // count as unsettled (closing is not greater than opening).
            var hasUnsettledReadings = await _db.NozzleShiftReadings.AnyAsync(r =>
                r.ShiftSessionId == shift.Id
                && r.ClosingReading != null
                && r.ClosingReading.Value > r.OpeningReading
                && r.SalesInvoiceId == null, ct);

            var hasUnsettledCredit = await _db.NozzleCreditSales.AnyAsync(s =>
                s.ShiftSessionId == shift.Id
                && s.SalesInvoiceId == null, ct);

            // Whatever fuel is still unsettled is settled as a cash sale
            // under the shift owner.
            if (hasUnsettledReadings || hasUnsettledCredit)
            {
                // Settlement is always recorded as "Cash" under the shift owner, so that fuel
                // lands in the cash-sales total of the summary computed next.
                await _fuelStationService.SettleFuelShiftAsync(shift.Id, shift.UserId, "Cash", ct, null);
            }
        }

        // The summary is built before ClosedAt is set, so its window ends at the current time. It
        // also comes after any automatic fuel settlement, so those invoices are included in the
        // expected cash.
        var summary = await GetShiftSummaryAsync(shift.Id, ct);

        shift.ClosingCashExpected = summary.ExpectedClosingCash;
        shift.ClosingCashCounted = request.ClosingCashCounted;
        shift.ClosedAt = DateTime.Now;
        shift.Status = ShiftStatus.Closed;
        await _db.SaveChangesAsync(ct);

        // Optional auto-balancing (FuelStation.AutoPostCashVariance): post
        // whatever short/over this close revealed to the attendant's
        // receivable account right away instead of leaving it out of the
        // ledger until someone posts it by hand.
        var autoPostVariance = bool.TryParse(
            await _settingsService.GetValueAsync("FuelStation.AutoPostCashVariance", ct),
            out var autoPostVarianceValue) && autoPostVarianceValue;

        // The variance is posted only when the setting parses as true and the shift has a
        // non-null, non-zero CashVariance.
        if (autoPostVariance && shift.CashVariance is { } variance && variance != 0)
        {
            try
            {
                // A failure here is swallowed only for InvalidOperationException. Any other
                // exception propagates even though the close has already been saved.
                await AttendantCashPosting.PostShiftVarianceAsync(_db, shift.Id, ct);
            }
            catch (InvalidOperationException)
            {
                // The variance stays unposted rather than failing the whole
                // close - the shift is already closed and saved above.
            }
        }
    }

    /// <summary>
    /// Which shift is currently open on a terminal, so the UI can restore
    /// the active shift after a refresh/app restart.
    /// </summary>
    public async Task<int?> GetOpenShiftIdForTerminalAsync(int terminalId, CancellationToken ct = default)
    {
        // Returns null when the terminal has no open shift. OpenShiftAsync keeps the count per
        // terminal at one or fewer.
        return await _db.ShiftSessions
            .Where(s => s.TerminalId == terminalId && s.Status == ShiftStatus.Open)
            .Select(s => (int?)s.Id)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<ShiftHistoryItemDto>> GetShiftHistoryAsync(
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken ct = default)
    {
        var query = _db.ShiftSessions
            .AsNoTracking()
            .Include(s => s.Terminal)
            .Include(s => s.User)
            .AsQueryable();

        if (fromDate.HasValue)
        {
            query = query.Where(s => s.OpenedAt >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            // toDate is widened to the end of its calendar day, so any time on that day includes
            // every shift opened that day. fromDate is used exactly as given.
            query = query.Where(s => s.OpenedAt < toDate.Value.Date.AddDays(1));
        }

        var shifts = await query.OrderByDescending(s => s.OpenedAt).ToListAsync(ct);

        // The closer's (ModifiedByUserId) full name is shown only when it
        // differs from the owner's own name - one round trip for every
        // distinct closer of a closed shift rather than a per-row lookup.
        var closedByUserIds = shifts
            .Where(s => s.Status == ShiftStatus.Closed && s.ModifiedByUserId.HasValue)
            .Select(s => s.ModifiedByUserId!.Value)
            .Distinct()
            .ToList();

        // If there are no closers, Contains on an empty list matches no users and the lookup stays
        // empty.
        var closedByUserNames = await _db.Users
            .AsNoTracking()
            .Where(u => closedByUserIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // Missing Terminal or User navigations become empty strings rather than null.
        return shifts.Select(s => new ShiftHistoryItemDto(
            s.Id,
            s.Terminal?.Name ?? string.Empty,
            s.User?.FullName ?? string.Empty,
            s.OpenedAt,
            s.ClosedAt,
            s.OpeningCash,
            s.ClosingCashExpected,
            s.ClosingCashCounted,
            s.CashVariance,
            s.Status.ToString(),
            s.ModifiedByUserId is { } closerId
                && closedByUserNames.TryGetValue(closerId, out var closerName)
                && closerName != s.User?.FullName
                    ? closerName
                    : null)).ToList();
    }

    public async Task<IReadOnlyList<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Only closed shifts are included. Open shifts have no counted cash and so no variance to
        // account for.
        var shifts = await _db.ShiftSessions
            .AsNoTracking()
            .Include(s => s.User)
            .Where(s => s.Status == ShiftStatus.Closed && s.OpenedAt >= fromDate && s.OpenedAt < toDate.Date.AddDays(1))
            .Select(s => new { s.Id, s.UserId, UserName = s.User != null ? s.User.FullName : string.Empty, s.CashVariance, s.OpenedAt })
            .ToListAsync(ct);

        // Returning early avoids the reading query and the grouping when the range holds no closed
        // shifts.
        if (shifts.Count == 0)
        {
            return Array.Empty<AttendantAccountabilityRowDto>();
        }

        var shiftIds = shifts.Select(s => s.Id).ToList();

        // Fuel volume per shift, from each shift's closed nozzle readings.
        var litersPerShift = await _db.NozzleShiftReadings
            .AsNoTracking()
            .Where(r => shiftIds.Contains(r.ShiftSessionId) && r.ClosingReading != null)
            .GroupBy(r => r.ShiftSessionId)
            .Select(g => new { ShiftSessionId = g.Key, Liters = g.Sum(r => r.ClosingReading!.Value - r.OpeningReading) })
            .ToDictionaryAsync(x => x.ShiftSessionId, x => x.Liters, ct);

        // Rows are grouped on both UserId and name, so one user appears once even when their name
        // is missing.
        return shifts
            .GroupBy(s => new { s.UserId, s.UserName })
            .Select(g =>
            {
                // A null variance ranks as zero. On ties, the first shift in query order is taken
                // as the worst.
                var worst = g.OrderByDescending(s => Math.Abs(s.CashVariance ?? 0m)).First();
                return new AttendantAccountabilityRowDto(
                    g.Key.UserId,
                    g.Key.UserName,
                    g.Count(),
                    g.Sum(s => litersPerShift.GetValueOrDefault(s.Id, 0m)),
                    g.Sum(s => s.CashVariance ?? 0m),
                    g.Sum(s => Math.Abs(s.CashVariance ?? 0m)),
                    worst.CashVariance ?? 0m,
                    worst.OpenedAt);
            })
            .OrderByDescending(r => r.TotalAbsoluteCashVariance)
            .ToList();
    }
}
