/*
 * Read-only list queries for catering vehicles, venues and wage payments, plus a bulk issue step
 * for an event's item lines. The queries share the class's _db context, skip change tracking, and
 * build DTOs inside the database query. The bulk step selects the lines still to issue and passes
 * each one to IssueItemAsync.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Catering masters service.</summary>
public partial class CateringService : ICateringService
{
    /// <summary>Lists catering vehicles ordered by name.</summary>
    public async Task<IReadOnlyList<CateringVehicleDto>> GetVehiclesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        await _db.CateringVehicles.AsNoTracking()
            .Where(v => includeInactive || v.IsActive)
            .OrderBy(v => v.Name)
            .Select(v => new CateringVehicleDto(v.Id, v.Name, v.RegistrationNo, v.IsOwn, v.DriverName, v.DriverPhone, v.IsActive))
            .ToListAsync(ct);

    /// <summary>Lists venues — own halls first, then other outside venues, by name.</summary>
    public async Task<IReadOnlyList<CateringVenueDto>> GetVenuesAsync(bool includeInactive = false, CancellationToken ct = default) =>
        await _db.CateringVenues.AsNoTracking()
            .Where(v => includeInactive || v.IsActive)
            .OrderByDescending(v => v.IsOwnHall).ThenBy(v => v.Name)
            .Select(v => new CateringVenueDto(v.Id, v.Name, v.IsOwnHall, v.Capacity, v.Address, v.Phone, v.IsActive))
            .ToListAsync(ct);

    /// <summary>Lists wage payments in the given date range, newest first.</summary>
    public async Task<IReadOnlyList<CateringWagePaymentDto>> GetWagePaymentsAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The time parts are dropped so that whole days are covered: from 1 March 15:00 to 3 March
        // 09:00 becomes 1 March 00:00 up to, but not including, 4 March 00:00.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        // Each row also counts the event-staff assignments linked to the payment through
        // WagePaymentId, as a subquery inside the same query.
        return await _db.CateringWagePayments.AsNoTracking()
            .Where(p => p.PaidAt >= from && p.PaidAt < to)
            .OrderByDescending(p => p.PaidAt)
            .Select(p => new CateringWagePaymentDto(p.Id, p.PaymentNo, p.StaffId, p.Staff!.Name, p.Amount, p.PaymentMode,
                p.PaidAt, _db.CateringEventStaff.Count(a => a.WagePaymentId == p.Id), p.Notes))
            .ToListAsync(ct);
    }

    /// <summary>Issues every item line of the event that still has a planned quantity left to issue.</summary>
    public async Task IssueRemainingPlannedAsync(int eventId, CancellationToken ct = default)
    {
        // Only lines where Planned exceeds Issued are chosen. Their ids are fully loaded before
        // any issuing starts, and an event with no such lines does nothing.
        var itemIds = await _db.CateringItemIssues.Where(i => i.EventId == eventId && i.Planned > i.Issued)
            .Select(i => i.Id).ToListAsync(ct);
        // Lines are issued one at a time, awaiting each call. If one call throws, the lines after
        // it are not issued.
        foreach (var id in itemIds) await IssueItemAsync(id, null, ct);
    }
}
