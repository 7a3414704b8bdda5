/*
 * Builds a monthly salary sheet for each staff member with a positive basic salary or commission
 * rate. Register entries, lifetime attendant cash balances, closed shift readings and existing
 * salary vouchers are each loaded once. Each staff member's figures are then computed in memory
 * from those collections. Net pay is basic pay less absence and leave cuts, plus overtime and
 * commission, minus the shortage balance and the advance and loan recoveries.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<SalaryLineDto>> GetSalarySheetAsync(int year, int month, CancellationToken ct = default)
    {
        // The month is the half-open range [start, end), so an entry at midnight on the first of
        // the next month falls outside it.
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        var daysInMonth = DateTime.DaysInMonth(year, month);
        var staff = await GetStaffAsync(ct);

        // All user-linked station-register entries across every month (filtered by month in memory).
        var entries = await _db.StationRegisterEntries.AsNoTracking()
            .Where(e => e.UserId != null)
            .ToListAsync(ct);

        // Lifetime shortage balance per user (shortages minus recoveries and write-offs).
        var advDue = await _db.AttendantCashEntries.AsNoTracking()
            .GroupBy(e => e.UserId)
            .Select(g => new {
                UserId = g.Key,
                Due = g.Where(e => e.Kind == AttendantCashEntryKind.Shortage).Sum(e => e.Amount)
                    - g.Where(e => e.Kind == AttendantCashEntryKind.Recovery || e.Kind == AttendantCashEntryKind.WriteOff).Sum(e => e.Amount)
            }).ToDictionaryAsync(x => x.UserId, x => x.Due, ct);

        // Closed shifts overlapping the month, for liters sold.
        var shifts = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => r.ClosingReading != null
                     && r.ShiftSession.OpenedAt >= start && r.ShiftSession.OpenedAt < end)
            .Select(r => new { UserId = r.SalesmanUserId ?? r.ShiftSession.UserId,
                               Liters = r.ClosingReading!.Value - r.OpeningReading - r.TestLiters })
            .ToListAsync(ct);

        // Salary voucher nos already posted this month, suffixed with the staff user id.
        var prefix = $"SAL-{start:yyyyMM}-";
        var autoPosted = (await _db.JournalEntries.AsNoTracking()
            .Where(j => j.VoucherNo.StartsWith(prefix))
            .Select(j => j.VoucherNo).ToListAsync(ct)).ToHashSet();

        var lines = new List<SalaryLineDto>();
        foreach (var s in staff.Where(s => s.BasicSalary > 0 || s.CommissionPerLiter > 0))
        {
            // sessions spans every month, so the advance and loan sums below are lifetime totals,
            // while monthSessions drives attendance and overtime.
            var sessions = entries.Where(e => e.UserId == s.UserId).ToList();
            var monthSessions = sessions.Where(e => e.EntryDate >= start && e.EntryDate < end).ToList();

            int present = monthSessions.Count(e => e.Status == "Present" || e.Status == "Late");
            int absent  = monthSessions.Count(e => e.Status == "Absent");
            // Leave days are the summed Quantity. The int cast truncates, so 2.5 leave days counts as 2.
            int leaves  = (int)sessions.Where(e => e.EntryDate >= start && e.EntryDate < end
                                                && e.Kind == "Leave")
                                    .Sum(e => e.Quantity);

            // The daily rate is multiplied by the unpaid days: a 30000 basic salary over 30 days
            // with 2 absences and 1 leave day gives 1000 × 3 = 3000.
            var salaryCut  = Math.Round(s.BasicSalary / daysInMonth * (absent + leaves), 2);
            // Overtime is counted per attendance entry, so a short day never offsets a long one.
            var overtimeHrs= monthSessions.Where(e => e.Kind == "Attendance").Sum(e => Math.Max(0m, e.Quantity - s.StandardHours));
            // With 8 standard hours, attendance entries of 10 and 6 hours yield 2 overtime hours,
            // priced at the hourly rate.
            var overtimePay= Math.Round(overtimeHrs * s.OvertimeRatePerHour, 2);

            // Liters are the closing reading minus the opening reading minus test liters, credited
            // to the shift's salesman or, if there is none, to the session's user.
            var liters     = shifts.Where(x => x.UserId == s.UserId).Sum(x => x.Liters);
            var commission = Math.Round(liters * s.CommissionPerLiter, 2);

            // A negative lifetime balance, where more was recovered than was short, is floored to
            // zero rather than added to pay.
            var advanceDue = Math.Max(0m, advDue.GetValueOrDefault(s.UserId));
            var advanceRecovery = Math.Max(0m, sessions.Where(e => e.Kind == "StaffAdvance").Sum(e => e.Amount));
            // The net loan sum, floored at zero, is capped by the largest Quantity among positive
            // loan entries: loans totalling 5000 with a largest Quantity of 1000 recover 1000, and
            // with no positive entries the cap is 0.
            var loanRecovery= Math.Min(Math.Max(0m, sessions.Where(e => e.Kind == "StaffLoan").Sum(e => e.Amount)),
                                       sessions.Where(e => e.Kind == "StaffLoan" && e.Amount > 0).Select(e => e.Quantity).DefaultIfEmpty(0m).Max());

            var earned = s.BasicSalary - salaryCut + overtimePay + commission;
            var deductions = advanceDue + advanceRecovery + loanRecovery;

            // The posted flag checks for the voucher number formed from the month prefix followed
            // by the user id.
            lines.Add(new SalaryLineDto(
                s.UserId, s.FullName, s.BasicSalary, present, absent, leaves, salaryCut,
                overtimeHrs, overtimePay, liters, commission,
                advanceDue, advanceRecovery, loanRecovery,
                earned, deductions, earned - deductions,
                autoPosted.Contains($"{prefix}{s.UserId}")));
        }
        return lines;
    }
}
