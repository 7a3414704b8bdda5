using Microsoft.EntityFrameworkCore;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The business-day close — once the owner has signed a day off (manager approval = canonical
/// day close), nothing dated that day can be edited: no backdated sale, tanker calibration, opening
/// stock, credit settlement, invoice return or void. Every write that dates into a signed-off day
/// is refused here. Until any day has been signed off, nothing is locked (old data).
/// </summary>
public static class PumpDayLock
{
    /// <summary>
    /// Throws InvalidOperationException when the business day containing moment has been signed
    /// off. Otherwise it returns without changing anything.
    /// </summary>
    public static async Task EnsureOpenAsync(RetailPosDbContext db, DateTime moment,
        CancellationToken ct = default)
    {
        if (!await db.PumpDayApprovals.AnyAsync(ct)) return; // no sign-offs yet → nothing is locked
        var startHourText = await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == "FuelStation.DayStartHour")
            .Select(s => s.Value).FirstOrDefaultAsync(ct);
        // A missing, non-numeric or out-of-range setting (outside 0–12) falls back to 0, so
        // business days then start at midnight.
        var startHour = int.TryParse(startHourText, out var h) && h is >= 0 and <= 12 ? h : 0;
        var day = PumpBusinessDay.Of(moment, startHour);
        if (await db.PumpDayApprovals.AnyAsync(a => a.BusinessDay == day, ct))
            throw new InvalidOperationException(
                $"{day:dd-MMM-yyyy} is signed off by the owner - nothing on that day can be changed. " +
                "Take back the sign-off on Day Sign-off first.");
    }

    /// <summary>The business-day guard for records tied to a shift — dated at the shift's
    /// opening; no-op when the shift session is not found.</summary>
    public static async Task EnsureShiftOpenAsync(RetailPosDbContext db, int shiftSessionId,
        CancellationToken ct = default)
    {
        if (!await db.PumpDayApprovals.AnyAsync(ct)) return; // no sign-offs yet → nothing is locked
        // The nullable cast makes an unknown shift yield null rather than DateTime.MinValue, which
        // would otherwise be checked as a real date.
        var opened = await db.ShiftSessions.AsNoTracking().Where(s => s.Id == shiftSessionId)
            .Select(s => (DateTime?)s.OpenedAt).FirstOrDefaultAsync(ct);
        if (opened != null) await EnsureOpenAsync(db, opened.Value, ct);
    }
}
