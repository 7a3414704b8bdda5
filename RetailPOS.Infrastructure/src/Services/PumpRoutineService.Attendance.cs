/*
 * Builds one attendance row per active user for a calendar day, ordered by full name. A register
 * attendance entry takes precedence; otherwise the earliest shift opened that day supplies times
 * and hours; otherwise the row is left blank.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<AttendanceRowDto>> GetAttendanceAsync(DateTime day, CancellationToken ct = default)
    {
        // Truncating to midnight gives both queries a half-open window from start up to, but not
        // including, the next midnight.
        var start = day.Date;
        var entries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Attendance" && e.EntryDate >= start && e.EntryDate < start.AddDays(1) && e.UserId != null)
            .ToListAsync(ct);

        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt >= start && s.OpenedAt < start.AddDays(1))
            .Select(s => new { s.UserId, s.OpenedAt, s.ClosedAt })
            .ToListAsync(ct);

        var users = await _db.Users.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.FullName).ToListAsync(ct);
        var list = new List<AttendanceRowDto>();
        foreach (var u in users)
        {
            // With several entries per user, the query has no ordering, so which one is picked is
            // not fixed.
            var a = entries.FirstOrDefault(x => x.UserId == u.Id);
            if (a != null)
            {
                // RefNo holds "start-end"; a value without a dash leaves the end time null.
                var parts = (a.RefNo ?? "").Split('-');
                list.Add(new AttendanceRowDto(u.Id, u.FullName, a.Status ?? "Present", parts.ElementAtOrDefault(0)?.Trim(), parts.ElementAtOrDefault(1)?.Trim(),
                    a.Quantity, a.Title == "-" ? null : a.Title));
                continue;
            }
            var s = shifts.Where(x => x.UserId == u.Id).OrderBy(x => x.OpenedAt).FirstOrDefault();
            // Hours are rounded to two decimals, e.g. 08:00 to 16:45 gives 8.75; a shift still
            // open shows no end time and 0 hours.
            if (s != null)
                list.Add(new AttendanceRowDto(u.Id, u.FullName, "Present", s.OpenedAt.ToString("HH:mm"), s.ClosedAt?.ToString("HH:mm"),
                    s.ClosedAt is null ? 0m : Math.Round((decimal)(s.ClosedAt.Value - s.OpenedAt).TotalHours, 2), null));
            else
                list.Add(new AttendanceRowDto(u.Id, u.FullName, "", null, null, 0m, null));
        }

        return list;
    }
}
