/*
 * Books a closed shift's counted cash difference as an attendant cash entry plus a matching
 * two-line journal, and writes both with a single save. The shift and its user are read untracked.
 * A shift that is not closed or has no counted variance is rejected, while a zero variance or an
 * existing entry for the shift writes nothing. The accounting period for the entry date is checked
 * before any entity is added.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public static class AttendantCashPosting
{
    public const string ReceivableCode = "1150";   // attendants, cash receivable
    public const string CashOverCode = "4910";     // miscellaneous income - over
    public const string AutoPostSetting = "FuelStation.AutoPostCashVariance";

    /// <summary>
    /// Books a closed shift's counted cash difference against its attendant:
    /// a shortage is charged to the receivable, an overage goes to income.
    /// Does nothing when the difference is zero or the shift already has an entry.
    /// </summary>
    public static async Task PostShiftVarianceAsync(RetailPosDbContext db, int shiftSessionId, CancellationToken ct)
    {
        var shift = await db.ShiftSessions
            .AsNoTracking()
            .Include(s => s.User)
            .FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");

        // The property pattern also rejects a null CashVariance, so only a counted shift reaches
        // the posting.
        if (shift.Status != ShiftStatus.Closed || shift.CashVariance is not { } variance)
            throw new InvalidOperationException("Only a closed, counted shift has a cash difference to post.");

        if (variance == 0)
            return;

        // Checking for an existing entry keeps a repeated call for the same shift from booking the
        // difference twice.
        if (await db.AttendantCashEntries.AnyAsync(e => e.ShiftSessionId == shiftSessionId, ct))
            return;

        // When ClosedAt is missing, the current local time becomes both the entry date and the
        // date whose period is checked.
        var date = shift.ClosedAt ?? DateTime.Now;
        await db.EnsurePeriodOpenAsync(date, ct);

        // Example: a variance of -12.50 gives a shortage of 12.50, so the receivable is debited
        // 12.50 and cash is credited 12.50.
        var isShort = variance < 0;
        var amount = Math.Abs(variance);

        // The voucher number pads the shift id to six digits, so shift 42 short gives
        // JV-ATS-000042.
        var entry = new AttendantCashEntry
        {
            UserId = shift.UserId,
            ShiftSessionId = shift.Id,
            Kind = isShort ? AttendantCashEntryKind.Shortage : AttendantCashEntryKind.Overage,
            Amount = amount,
            EntryDate = date,
            VoucherNo = (isShort ? "JV-ATS-" : "JV-ATX-") + shift.Id.ToString("D6")
        };
        db.AttendantCashEntries.Add(entry);

        var cash = await db.GetSystemAccountAsync("1000", ct);
        var counterAccount = await db.GetSystemAccountAsync(isShort ? ReceivableCode : CashOverCode, ct);
        var attendantName = shift.User?.FullName ?? "attendant";

        var journal = new JournalEntry
        {
            VoucherNo = entry.VoucherNo,
            VoucherType = VoucherType.Journal,
            EntryDate = date,
            Description = isShort
                ? $"Cash short in shift #{shift.Id} - charged to {attendantName}"
                : $"Cash over in shift #{shift.Id} ({attendantName})"
        };

        // Both branches keep total debits equal to total credits, and only the side that cash sits
        // on changes.
        journal.Lines = isShort
            ? new List<JournalEntryLine>
            {
                new() { AccountId = counterAccount.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = cash.Id, DebitAmount = 0, CreditAmount = amount }
            }
            : new List<JournalEntryLine>
            {
                new() { AccountId = cash.Id, DebitAmount = amount, CreditAmount = 0 },
                new() { AccountId = counterAccount.Id, DebitAmount = 0, CreditAmount = amount }
            };

        db.JournalEntries.Add(journal);
        // The cash entry and the journal are saved together, so if a step above throws, neither is
        // written.
        await db.SaveChangesAsync(ct);
    }
}
