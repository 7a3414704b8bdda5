using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
#if LEGACY_DUPLICATE // repeats GetDoctorsAsync of ClinicService.cs
    public async Task<IReadOnlyList<ClinicDoctorDto>> GetDoctorsAsync(bool includeInactive = false, CancellationToken ct = default)
    {
        return await _db.ClinicDoctors.AsNoTracking()
            .Where(d => includeInactive || d.IsActive)
            .OrderBy(d => d.Name)
            .Select(d => new ClinicDoctorDto(d.Id, d.Code, d.Name, d.Speciality, d.RegistrationNo,
                d.Phone, d.ConsultationFee, d.SharePct, d.IsActive))
            .ToListAsync(ct);
    }
#endif

    public async Task<IReadOnlyList<ClinicDoctorSettlementDto>> GetSettlementsAsync(
        DateTime fromDate, DateTime toDate, int? doctorId = null, CancellationToken ct = default)
    {
        var from = fromDate.Date;
        // Exclusive upper bound at the next midnight, so settlements paid at any time on toDate
        // are included. A toDate at 15:30 still covers that whole day.
        var to = toDate.Date.AddDays(1);
        var q = _db.ClinicDoctorSettlements.AsNoTracking()
            .Where(s => s.PaidAt >= from && s.PaidAt < to);
        if (doctorId.HasValue) {
            // Captures a plain int so the filter compares against a non-null value.
            var d = doctorId.GetValueOrDefault();
            q = q.Where(s => s.DoctorId == d);
        }
        return await q.OrderByDescending(s => s.PaidAt)
            .Select(s => new ClinicDoctorSettlementDto(s.Id, s.SettlementNo, s.DoctorId,
                s.Doctor.Name, s.FromDate, s.ToDate, s.ShareBase, s.Amount, s.PaymentMode, s.PaidAt, s.Notes))
            .ToListAsync(ct);
    }

#if LEGACY_DUPLICATE // another data model (ClinicMapping, visit customer)
    private async Task<List<ClinicVisitDto>> HydrateVisits(IQueryable<ClinicVisit> query, CancellationToken ct)
    {
        var list = await query.ToListAsync(ct);
        var ids = list.Select(v => v.CustomerId).Distinct().ToList();
        var names = await _db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Names come from one batched lookup. A visit whose customer isn't found gets "—".
        return list.Select(v => ClinicMapping.ToDto(v, names.GetValueOrDefault(v.CustomerId) ?? "—")).ToList();
    }
#endif

    public async Task<IReadOnlyList<ClinicOptionDto>> GetPatientOptionsAsync(CancellationToken ct = default)
    {
        // The walk-in customer is never offered as a patient.
        var walkIn = await _db.GetWalkInCustomerIdAsync(ct);
        return await _db.Customers.AsNoTracking()
            .Where(c => c.IsActive && c.Id != walkIn)
            .OrderBy(c => c.Name)
            .Select(c => new ClinicOptionDto(c.Id, c.Name))
            .ToListAsync(ct);
    }

#if LEGACY_DUPLICATE // another version; GetDashboardAsync of ClinicService.Dashboard.cs fills the interface
    public async Task<ClinicDashboardDto> GetDashboardAsync(CancellationToken ct = default)
    {
        var now = Time.Now();
        var today = now.Date;
        // Start of the current month. On the 1st this equals today.
        var from = new DateTime(now.Year, now.Month, 1);
        var to = today.AddDays(1);
        var q = _db.ClinicVisits.AsNoTracking().Where(v => v.VisitDate >= from && v.VisitDate < to);
        // The visit count covers today only, while the three sums cover the month so far. Casting
        // to decimal? lets an empty range sum to null, which is reported as 0 instead of throwing.
        return new ClinicDashboardDto(
            await q.CountAsync(v => v.VisitDate >= today, ct),
            await q.SumAsync(v => (decimal?)v.Net, ct) ?? 0,
            await q.SumAsync(v => (decimal?)v.Paid, ct) ?? 0,
            await q.SumAsync(v => (decimal?)v.Balance, ct) ?? 0);
    }
#endif
}
