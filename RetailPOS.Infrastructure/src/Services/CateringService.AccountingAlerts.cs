/*
 * Builds plain-text accounting reminders for catering events from three read-only queries:
 * finished events without a sales invoice, items still out after the event date, and wages unpaid
 * a week after the event. An empty list means nothing needs attention.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>Events whose accounting needs attention - a reminder list, not a status (at-a-glance).</summary>
    public async Task<IReadOnlyList<string>> GetAccountingAlertsAsync(DateTime today, CancellationToken ct = default)
    {
        var alerts = new List<string>();

        // Only the ten earliest such events are listed.
        var awaiting = await _db.CateringEvents.AsNoTracking()
            .Where(e => e.Status == CateringEventStatus.Done && e.SalesInvoiceId == null)
            .OrderBy(e => e.EventDate).Take(10)
            .Select(e => new { e.EventNo, e.Title, e.EventDate })
            .ToListAsync(ct);
        alerts.AddRange(awaiting.Select(e => $"{e.EventNo} {e.Title} ({e.EventDate:dd MMM}) is done but has no final bill yet."));

        var day = today.Date;
        // Outstanding quantity is Issued minus Returned, Broken and Missing, e.g. 20 − 15 − 2 − 1
        // leaves 2 out.
        var overdue = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.Event.EventDate < day
                        && (i.Issued - i.Returned - i.Broken - i.Missing) > 0)
            .Select(i => new { i.Event.EventNo, i.Event.EventDate, Item = i.Item.Name, Out = i.Issued - i.Returned - i.Broken - i.Missing })
            .ToListAsync(ct);
        // Grouping runs in memory, so every overdue row loads before the ten-event cap applies.
        foreach (var g in overdue.GroupBy(i => (i.EventNo, i.EventDate)).OrderBy(g => g.Key.EventDate).Take(10))
            alerts.Add($"{g.Key.EventNo} ({g.Key.EventDate:dd MMM}): items not back yet - "
                       + string.Join(", ", g.Select(i => $"{i.Item} {i.Out:0.##}")) + ".");

        // The comparison is strict, so an event exactly seven days ago is not yet flagged.
        var wageCutoff = day.AddDays(-7);
        var unpaidWageTotals = await _db.CateringEventStaff.AsNoTracking()
            .Where(s => s.WagePaymentId == null && s.Wage > 0
                        && s.Event.EventDate < wageCutoff && s.Event.Status != CateringEventStatus.Cancelled)
            .Select(s => s.Wage).ToListAsync(ct);
        // Each unpaid staff row counts once and adds its Wage to the total.
        if (unpaidWageTotals.Count > 0)
            alerts.Add($"Wages unpaid for more than a week: {unpaidWageTotals.Count} people, {unpaidWageTotals.Sum():N2}.");

        return alerts;
    }
}
