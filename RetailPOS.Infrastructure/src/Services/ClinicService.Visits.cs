/*
 * Loads a visit query with its patient, doctor and sales invoice, newest first, with ties on the
 * same date broken by the higher id. Panel customer names are then fetched in one extra query for
 * the distinct ids present. A missing doctor, invoice or panel name becomes an empty string, and a
 * missing invoice gives a net total of 0.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    /// <summary>The visits of a query as the screens list them, newest first.</summary>
    private async Task<List<ClinicVisitDto>> QueryVisitsAsync(IQueryable<ClinicVisit> query, CancellationToken ct)
    {
        var visits = await query
            .Include(v => v.Patient).Include(v => v.Doctor).Include(v => v.SalesInvoice)
            .OrderByDescending(v => v.VisitDate).ThenByDescending(v => v.Id)
            .ToListAsync(ct);
        var panelIds = visits.Where(v => v.PanelCustomerId != null).Select(v => v.PanelCustomerId!.Value).Distinct().ToList();
        // Query filters are ignored so that a panel customer the filters would hide still shows
        // its name on old visits.
        var panels = await _db.Customers.AsNoTracking().IgnoreQueryFilters()
            .Where(c => panelIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        return visits.Select(v => new ClinicVisitDto(
            v.Id, v.VisitNo, v.VisitDate, v.PatientId, v.Patient.Name, v.Patient.Mrn,
            v.DoctorId, v.Doctor?.Name ?? "", v.Status.ToString(),
            v.SalesInvoiceId, v.SalesInvoice?.InvoiceNo ?? "", v.SalesInvoice?.NetTotal ?? 0m,
            v.SalesInvoice?.PaymentMode.ToString() ?? "",
            v.PanelCustomerId is { } p && panels.TryGetValue(p, out var panel) ? panel : "",
            v.DoctorShareAmount, v.DoctorSettlementId != null,
            v.Complaint ?? "", v.CancelReason ?? "")).ToList();
    }
}
