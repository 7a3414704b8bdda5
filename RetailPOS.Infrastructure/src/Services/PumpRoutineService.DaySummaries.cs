/*
 * Builds one pump summary per business day over a date range. It runs a few queries for shift
 * sessions that have nozzle readings, their readings, posted invoices, day approvals and approver
 * names, then groups the results in memory by business day. The configured hour from
 * PumpBusinessDay sets both the query window and the day each session belongs to.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<PumpDaySummaryDto>> GetDaySummariesAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // A reversed range is swapped rather than rejected.
        if (to.Date < from.Date) (from, to) = (to, from);
        // The limit is on the difference, so up to 93 calendar days can be returned.
        if ((to.Date - from.Date).TotalDays > 92)
            throw new InvalidOperationException("Check at most 92 days at a time.");

        var hour = await PumpBusinessDay.HourAsync(_settings, ct);
        var start = PumpBusinessDay.Start(from, hour);
        // The end is exclusive: the business-day start of the day after the last day.
        var end = PumpBusinessDay.Start(to, hour).AddDays(1);

        // Sessions without any nozzle reading are left out of every count and total.
        var sessions = await _db.ShiftSessions.AsNoTracking()
            .Where(s => s.OpenedAt >= start && s.OpenedAt < end
                && _db.NozzleShiftReadings.Any(r => r.ShiftSessionId == s.Id))
            .Select(s => new { s.Id, s.OpenedAt, s.Status, s.ClosingCashCounted, s.ClosingCashExpected })
            .ToListAsync(ct);
        var ids = sessions.Select(s => s.Id).ToList();

        var readings = await _db.NozzleShiftReadings.AsNoTracking()
            .Where(r => ids.Contains(r.ShiftSessionId))
            .Select(r => new { r.ShiftSessionId, r.OpeningReading, r.ClosingReading, r.TestLiters, r.SalesInvoiceId })
            .ToListAsync(ct);
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => ids.Contains(i.ShiftSessionId) && i.Status == SalesInvoiceStatus.Posted)
            .Select(i => new { ShiftId = i.ShiftSessionId, i.NetTotal })
            .ToListAsync(ct);
        var approvals = await _db.PumpDayApprovals.AsNoTracking()
            .Where(a => a.BusinessDay >= from.Date && a.BusinessDay <= to.Date).ToListAsync(ct);
        var approverIds = approvals.Select(a => a.ApprovedByUserId).Distinct().ToList();
        // An approver with no matching user gets a null name through GetValueOrDefault.
        var names = await _db.Users.AsNoTracking().Where(u => approverIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        var result = new List<PumpDaySummaryDto>();
        // Every day in the range gets an entry, even with no sessions, so those days show zero
        // counts and sums.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            var daySessions = sessions
                .Where(s => PumpBusinessDay.Of(s.OpenedAt, hour) == day).ToList();
            var dayIds = daySessions.Select(s => s.Id).ToHashSet();
            var dayReadings = readings.Where(r => dayIds.Contains(r.ShiftSessionId)).ToList();
            var approval = approvals.FirstOrDefault(a => a.BusinessDay == day);

            // A session counts as unbilled if a closed reading has no invoice and more than its
            // test liters were pumped; for example, opening 1000, closing 1050 and test 10 gives
            // 1040, which is above 1000. The cash figure is counted minus expected, so 495 against
            // 500 gives -5.
            result.Add(new PumpDaySummaryDto(
                day,
                daySessions.Count,
                daySessions.Count(s => s.Status == ShiftStatus.Open),
                dayReadings.Where(r => r.SalesInvoiceId == null && r.ClosingReading != null
                    && r.ClosingReading.Value - r.TestLiters > r.OpeningReading)
                    .Select(r => r.ShiftSessionId).Distinct().Count(),
                dayReadings.Where(r => r.ClosingReading != null)
                    .Sum(r => r.ClosingReading!.Value - r.OpeningReading - r.TestLiters),
                invoices.Where(s => dayIds.Contains(s.ShiftId)).Sum(s => s.NetTotal),
                daySessions.Where(s => s.ClosingCashCounted != null && s.ClosingCashExpected != null)
                    .Sum(s => s.ClosingCashCounted!.Value - s.ClosingCashExpected!.Value),
                approval != null,
                approval is null ? null : names.GetValueOrDefault(approval.ApprovedByUserId),
                approval?.ApprovedAt,
                approval?.Notes));
        }
        return result;
    }
}
