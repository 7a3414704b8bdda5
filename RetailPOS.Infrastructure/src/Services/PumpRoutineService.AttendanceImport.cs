/*
 * Turns a fingerprint-machine text export into daily Attendance rows in the station register. Each
 * line is split into fields, its first field is matched to an active user, and ParsePunch reads
 * its punch time. Punches are grouped by person and day, and the earliest and latest punches give
 * that day's in time, out time and hours worked. These values are written onto an existing or a
 * new row, and everything is saved once. Problems become warnings instead of exceptions.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The Pump Station's automations: Gauge & Sales (the pump reading), and staff Attendance
/// when it comes off the fingerprint machine.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    /// <summary>
    /// Returns how many day rows were written, plus the warnings; null or empty text gives zero.
    /// </summary>
    public async Task<PumpImportResultDto> ImportAttendanceDeviceAsync(string text, CancellationToken ct = default)
    {
        var warnings = new List<string>();

        // Who is who, by the number each one's device reads them by.
        var staff = await _db.Users.AsNoTracking().Where(u => u.IsActive)
            .Select(u => new { u.Id, u.Username }).ToListAsync(ct);
        var idByNumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in staff)
        {
            var number = (await _settings.GetValueAsync(StaffKey(s.Id, DeviceNoField), ct))?.Trim();
            if (!string.IsNullOrEmpty(number)) idByNumber[number] = s.Id;
        }
        // Usernames are added only after device numbers, and TryAdd never replaces a key, so a
        // device number wins when it equals another user's username; matching ignores case.
        foreach (var s in staff)
            if (!string.IsNullOrWhiteSpace(s.Username))
                idByNumber.TryAdd(s.Username.Trim(), s.Id);

        // The punches: who swiped, and when.
        var punches = new List<(int userId, DateTime at)>();
        var unknownNumbers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var lineNo = 0;
        foreach (var raw in (text ?? "").Split('\n'))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Tabs, commas or semicolons are tried first; if that yields fewer than two fields,
            // runs of two or more spaces are used instead, so "A  B" gives two fields.
            var fields = Regex.Split(line, "\\t|,|;")
                .Select(f => f.Trim().Trim('"')).Where(f => f.Length > 0).ToList();
            if (fields.Count < 2)
                fields = Regex.Split(line, "\\s{2,}").Select(f => f.Trim()).Where(f => f.Length > 0).ToList();

            var at = ParsePunch(fields);
            if (at == null)
            {
                // A first line without a date is taken as a header and skipped silently.
                if (lineNo > 1) warnings.Add($"Line {lineNo}: no date and time found.");
                continue;
            }
            // Punches more than five minutes past the local clock are rejected.
            if (at.Value > DateTime.Now.AddMinutes(5))
            {
                warnings.Add($"Line {lineNo}: {at:dd-MMM-yyyy HH:mm} is in the future.");
                continue;
            }

            // The first field is always taken as the staff number.
            var number = fields[0];
            if (!idByNumber.TryGetValue(number, out var userId))
            {
                unknownNumbers.Add(number);
                continue;
            }
            punches.Add((userId, at.Value));
        }
        // The set gives one warning per unknown number, in sorted order.
        foreach (var u in unknownNumbers)
            warnings.Add($"Machine number {u}: no staff member has this number (Staff > Pay terms).");

        // Visits: a person's punches, one day at a time - the first punch of the day is the
        // way in, the last one the way out.
        var days = punches.GroupBy(p => (p.userId, p.at.Date)).ToList();
        if (days.Count == 0)
            return new PumpImportResultDto(0, warnings);

        var first = days.Min(d => d.Key.Date);
        // The upper bound is exclusive, so it sits one day past the last date to include that day.
        var last = days.Max(d => d.Key.Date).AddDays(1);
        var existing = await _db.StationRegisterEntries
            .Where(e => e.Kind == "Attendance" && e.EntryDate >= first && e.EntryDate < last
                        && e.UserId != null)
            .ToListAsync(ct);

        var written = 0;
        foreach (var day in days)
        {
            var visitIn = day.Min(p => p.at);
            var visitOut = day.Max(p => p.at);

            var row = existing.FirstOrDefault(x => x.UserId == day.Key.userId && x.EntryDate.Date == day.Key.Date);
            // Rows marked Leave, Off or Absent are kept unchanged.
            if (row is { Status: "Leave" or "Off" or "Absent" })
            {
                warnings.Add($"{day.Key.Date:dd-MMM-yyyy}: already marked {row.Status} by hand - left as it is.");
                continue;
            }

            if (row == null)
            {
                row = new StationRegisterEntry { Kind = "Attendance", EntryDate = day.Key.Date, UserId = day.Key.userId, Title = "-" };
                _db.StationRegisterEntries.Add(row);
                existing.Add(row);
            }
            // A Late status is kept; any other status becomes Present.
            row.Status = row.Status == "Late" ? "Late" : "Present";
            // With punches at 08:00 and 17:30, RefNo is "08:00-17:30" and Quantity is 9.5. With a
            // single punch, in equals out, so RefNo is "08:00-" and Quantity is 0.
            row.RefNo = visitOut > visitIn ? $"{visitIn:HH:mm}-{visitOut:HH:mm}" : $"{visitIn:HH:mm}-";
            row.Quantity = visitOut > visitIn ? Math.Round((decimal)(visitOut - visitIn).TotalHours, 2) : 0m;
            row.Notes = "Fingerprint machine";
            written++;
        }

        await _db.SaveChangesAsync(ct);

        return new PumpImportResultDto(written, warnings);
    }
}
