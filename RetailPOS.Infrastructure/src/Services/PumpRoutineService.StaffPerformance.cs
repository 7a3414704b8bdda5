/*
 * Builds a per-staff performance report for a date range. Four queries load shift sessions, closed
 * nozzle readings, attendant cash entries and attendance register entries in that range. Each
 * active user's matching rows are then picked from those lists and totalled into one
 * StaffPerformanceDto. Users with no activity are dropped, and the rest are sorted by litres,
 * highest first.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<StaffPerformanceDto>> GetStaffPerformanceAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // Only whole days count: from.Date is inclusive and end is exclusive. For example, a `to`
        // of 3 pm on day 10 gives an end of midnight at the start of day 11, so all of day 10 is
        // covered.
        var end = to.Date.AddDays(1);

        // one query per source, grouped by user in memory
        var shifts = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt >= from.Date && s.OpenedAt < end)
            .Select(s => new { s.Id, s.UserId })
            .ToListAsync(ct);

        // Readings still lacking a closing reading are skipped, and the range follows the shift's
        // opening time. Opening 1000, closing 1250 and 5 test litres give 245 litres, which is 490
        // at a unit price of 2. Litres go to the salesman if one is set, otherwise to the shift
        // owner.
        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ClosingReading != null
                     && r.ShiftSession.OpenedAt >= from.Date
                     && r.ShiftSession.OpenedAt < end)
            .Select(r => new
            {
                UserId = r.SalesmanUserId ?? r.ShiftSession.UserId,
                Liters = (r.ClosingReading!.Value - r.OpeningReading)
                          - r.TestLiters,
                Value  = ((r.ClosingReading!.Value - r.OpeningReading)
                          - r.TestLiters)
                          * r.UnitPriceAtReading
            })
            .ToListAsync(ct);

        // Cash entries are ranged by their own EntryDate, not by shift.
        var cash = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.EntryDate >= from.Date && e.EntryDate < end)
            .Select(e => new { e.UserId, e.Kind, e.Amount })
            .ToListAsync(ct);

        // attendance: count Attendance-register entries per staff
        var att = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.Kind == "Attendance"
                     && e.EntryDate >= from.Date
                     && e.EntryDate < end
                     && e.UserId != null)
            .Select(e => new { UserId = e.UserId!.Value, e.Status })
            .ToListAsync(ct);

        // Only active users get rows, so activity by inactive users is left out. The final litres
        // sort is stable, so ties stay in name order.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.FullName)
            .ToListAsync(ct);

        // A row is kept only when it has shifts, litres, attendance, or a shortage above zero.
        return users.Select(u =>
        {
            // Each user scans all four lists, so the cost grows with users times rows.
            var us  = shifts.Where(s => s.UserId == u.Id).ToList();
            var ur  = readings.Where(r => r.UserId == u.Id).ToList();
            var uc  = cash.Where(e => e.UserId == u.Id).ToList();
            var ua  = att.Where(e => e.UserId == u.Id).ToList();

            // Totals are rounded to two decimals after summing. Statuses other than Present or
            // Absent are counted in neither field.
            return new StaffPerformanceDto(
                UserId:      u.Id,
                FullName:    u.FullName,
                Shifts:      us.Count,
                Liters:      Math.Round(ur.Sum(x => x.Liters), 2),
                Sales:       Math.Round(ur.Sum(x => x.Value), 2),
                Short:       Math.Round(uc.Where(e => e.Kind == AttendantCashEntryKind.Shortage).Sum(e => e.Amount), 2),
                Over:        Math.Round(uc.Where(e => e.Kind == AttendantCashEntryKind.Excess).Sum(e => e.Amount), 2),
                DaysPresent: ua.Count(e => e.Status == "Present"),
                DaysAbsent:  ua.Count(e => e.Status == "Absent"));
        })
        .Where(p => p.Shifts > 0 || p.DaysPresent > 0 || p.DaysAbsent > 0
                 || p.Short > 0 || p.Liters > 0)
        .OrderByDescending(p => p.Liters)
        .ToList();
    }
}
