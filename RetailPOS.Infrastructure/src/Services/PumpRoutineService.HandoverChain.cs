/*
 * Builds read-only settlement views. The first splits a shift's pump meter movement into segments
 * at each handover, pricing each pump's litres. The second counts and sums non-voided invoices by
 * day and hour. HandoverChainAsync takes per-pump readings from ShiftReadingsAsync and meter
 * snapshots parsed by ParseMeters from each handover.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Pump (mechanical) routine + handover-based settlement reads. Nothing
/// here writes or changes totals.
/// </summary>
public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<IReadOnlyList<HandoverSegmentDto>> HandoverChainAsync(
        int shiftSessionId, CancellationToken ct = default)
    {
        var shift = await _db.ShiftSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == shiftSessionId, ct)
            ?? throw new KeyNotFoundException($"Shift {shiftSessionId} not found.");
        var rows = await ShiftReadingsAsync(shiftSessionId, ct);
        var hos = await _db.ShiftHandovers.AsNoTracking()
            .Where(h => h.ShiftSessionId == shiftSessionId)
            .OrderBy(h => h.HandedAt).ToListAsync(ct);

        var userIds = hos.SelectMany(h => new[] { h.FromUserId, h.ToUserId })
            .Append(shift.UserId).Distinct().ToList();
        var names = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // Running per-pump baseline, seeded from the first reading row returned for each pump. It
        // is advanced after every handover, so each segment counts only the movement since the
        // previous snapshot.
        var start = rows.GroupBy(r => r.PumpId).ToDictionary(g => g.Key, g => g.First().SoldOpening);
        var price = rows.GroupBy(r => r.PumpId).ToDictionary(g => g.Key, g => g.First().Price);

        var segs = new List<HandoverSegmentDto>();
        var segStart = shift.OpenedAt;
        // The first segment is credited to whoever gave the first handover, or to the shift owner
        // when there are no handovers.
        var segUser = hos.FirstOrDefault()?.FromUserId ?? shift.UserId;
        foreach (var h in hos)
        {
            var atH = ParseMeters(h.MetersText);
            // A pump with no baseline is measured against its own reading and adds zero. A pump
            // with no price adds no money. Example: baseline 1000, snapshot 1050, price 2.5 gives
            // 50 litres and 125.00.
            var dol = atH.Sum(kv => (kv.Value - start.GetValueOrDefault(kv.Key, kv.Value)) * price.GetValueOrDefault(kv.Key, 0m));
            var ltr = atH.Sum(kv => kv.Value - start.GetValueOrDefault(kv.Key, kv.Value));
            segs.Add(new HandoverSegmentDto(h.Id, names.GetValueOrDefault(segUser, "?"),
                segStart, h.HandedAt, ltr, Math.Round(dol, 2), h.CashHandedOver, h.Notes));
            foreach (var kv in atH) start[kv.Key] = kv.Value;
            segStart = h.HandedAt; segUser = h.ToUserId;
        }
        var bal = rows.GroupBy(r => r.PumpId).ToDictionary(g => g.Key, g => g.First().EndMeter);
        // The closing segment runs from the last handover to shift close. Pumps without an
        // EndMeter are left out of it.
        var uLtr = bal.Where(kv => kv.Value != null).Sum(kv => kv.Value!.Value - start.GetValueOrDefault(kv.Key, kv.Value!.Value));
        var uDol = bal.Where(kv => kv.Value != null).Sum(kv => (kv.Value!.Value - start.GetValueOrDefault(kv.Key, kv.Value!.Value)) * price.GetValueOrDefault(kv.Key, 0m));
        segs.Add(new HandoverSegmentDto(null, names.GetValueOrDefault(segUser, "?"),
            segStart, shift.ClosedAt, uLtr, Math.Round(uDol, 2), null, null));
        return segs;
    }

    public async Task<IReadOnlyList<HourlySalesDto>> HourlySalesTemplateAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var invs = await _db.SaleInvoices.AsNoTracking()
            .Where(i => !i.IsVoided && i.IssuedAt >= from && i.IssuedAt < to)
            .Select(i => new { i.IssuedAt, i.NetTotal }).ToListAsync(ct);

        // Grouping runs in memory over the half-open range [from, to). Hours with no sales get no
        // entry.
        return invs.GroupBy(i => new { d = i.IssuedAt.Date, h = i.IssuedAt.Hour })
            .Select(i => new HourlySalesDto(i.Key.d, i.Key.h, i.Count(), i.Sum(x => x.NetTotal)))
            .OrderBy(h => h.Day).ThenBy(h => h.Hour).ToList();
    }
}
