/*
 * Builds a newest-first feed of events to check against CCTV footage over a date range: voided
 * sales, attendant cash shortages and selected audit log entries. Each source is read without
 * tracking and mapped into the same CctvCheckDto shape. User ids are resolved to full names from a
 * dictionary loaded once up front.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService
{
    public async Task<IReadOnlyList<CctvCheckDto>> GetCctvChecksAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        // The range covers whole days: end is midnight after the "to" date and is used as an
        // exclusive bound, so from day 3 to day 5 includes all of day 5.
        var end  = to.Date.AddDays(1);
        var feed = new List<CctvCheckDto>();

        var users = await _db.Users.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        // Returns null both for a null id and for an id not found in users.
        string? UserName(int? id) => id is { } v ? users.GetValueOrDefault(v) : null;

        var voids = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.VoidedAt != null && i.VoidedAt >= from.Date && i.VoidedAt < end)
            .Select(i => new { i.VoidedAt, i.InvoiceNo, i.NetTotal, i.VoidReason, i.VoidedByUserId })
            .ToListAsync(ct);
        foreach (var v in voids)
            feed.Add(new CctvCheckDto(v.VoidedAt!.Value, "Sale voided",
                $"{v.InvoiceNo} {v.NetTotal:N2} {v.VoidReason}", UserName(v.VoidedByUserId)));

        var cash = await _db.AttendantCashEntries.AsNoTracking()
            .Where(e => e.Kind == AttendantCashEntryKind.Shortage && e.EntryDate >= from.Date && e.EntryDate < end)
            .Select(e => new
            {
                e.EntryDate, e.Amount, e.UserId,
                Closed = _db.ShiftSessions.Where(s => s.Id == e.ShiftSessionId).Select(s => s.ClosedAt).FirstOrDefault()
            })
            .ToListAsync(ct);
        // A shortage is dated at its shift's close time when that is set, otherwise at its entry
        // date.
        foreach (var c in cash)
            feed.Add(new CctvCheckDto(c.Closed ?? c.EntryDate, "Cash short",
                $"{c.Amount:N2}", UserName(c.UserId)));

        // Nozzle opening corrections, manager approvals and approved nozzle credit or fuel counter sales.
        var audits = await _db.AuditLogEntries.AsNoTracking()
            .Where(e => e.Timestamp >= from.Date.ToUniversalTime()
                     && e.Timestamp <  end.ToUniversalTime()
                     && (e.RecordType == "NozzleOpeningCorrection" || e.RecordType == "ManagerApproval"
                         || (e.Action == AuditAction.Approve
                             && (e.RecordType == "NozzleCreditSale"
                                 || e.RecordType == "FuelCounterSale"))))
            .Select(e => new { e.Timestamp, e.RecordType, e.Action, e.UserId, e.NewValuesJson })
            .ToListAsync(ct);
        // The audit query compares against the range bounds converted to UTC, so each timestamp is
        // converted back to local time for the feed.
        foreach (var a in audits)
            feed.Add(new CctvCheckDto(a.Timestamp.ToLocalTime(), a.RecordType,
                a.Action.ToString(), UserName(a.UserId)));

        // Orders entries from all three sources together, newest first.
        return feed.OrderByDescending(c => c.At).ToList();
    }
}
