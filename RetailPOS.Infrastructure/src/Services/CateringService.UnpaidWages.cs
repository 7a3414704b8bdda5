using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>
    /// Only active suppliers are offered, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<CateringOptionDto>> GetSupplierOptionsAsync(CancellationToken ct = default) =>
        await _db.Suppliers.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name)
            .Select(s => new CateringOptionDto(s.Id, s.Name)).ToListAsync(ct);

#if LEGACY_DUPLICATE // another data model (staff mobile, payee, national id); GetStaffAsync of CateringService.StaffAndSheets.cs stands
    public async Task<IReadOnlyList<CateringStaffDto>> GetStaffFullAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        // Inactive staff are skipped unless includeInactive is set. Rows are ordered by role, then
        // name.
        var staff = await _db.CateringStaff.AsNoTracking()
            .Where(s => includeInactive || s.IsActive)
            .OrderBy(s => s.Role).ThenBy(s => s.Name)
            .ToListAsync(ct);

        // Per-staff unpaid wage (single aggregate query, not N+1).
        var unpaid = await _db.CateringEventStaff.AsNoTracking()
            .Where(a => a.WagePaymentId == null && a.Event.Status != CateringEventStatus.Cancelled)
            .GroupBy(a => a.StaffId)
            .Select(g => new { StaffId = g.Key, Sum = g.Sum(a => a.Wage) })
            .ToDictionaryAsync(x => x.StaffId, x => x.Sum, ct);

        // Staff with no unpaid assignment have no dictionary entry, so they show 0m owed instead
        // of being dropped.
        return staff.Select(s => new CateringStaffDto(
            s.Id, s.Name, s.Role, s.Mobile, s.PayeeName, s.NationalId, s.IsActive,
            unpaid.TryGetValue(s.Id, out var u) ? u : 0m)).ToList();
    }
#endif

    /// <summary>
    /// Assignments with a zero or negative wage are left out here, though the total in
    /// GetStaffFullAsync still sums them.
    /// </summary>
    public async Task<IReadOnlyList<CateringUnpaidWageDto>> GetUnpaidWagesAsync(
        int? staffId = null, CancellationToken ct = default)
    {
        // Every event-assignment wage not yet folded into a wage payment,
        // from a non-cancelled event.
        var q = _db.CateringEventStaff.AsNoTracking()
            .Where(a => a.WagePaymentId == null
                     && a.Wage > 0
                     && a.Event.Status != CateringEventStatus.Cancelled);
        // A null staffId returns unpaid wages for every staff member, inactive ones included.
        if (staffId.HasValue)
            q = q.Where(a => a.StaffId == staffId.Value);

        return await q.OrderBy(a => a.Event.EventDate)
            .Select(a => new CateringUnpaidWageDto(
                a.Id, a.StaffId, a.Staff.Name,
                a.EventId, a.Event.EventNo, a.Event.Title, a.Event.EventDate,
                a.Role, a.Wage))
            .ToListAsync(ct);
    }
}
