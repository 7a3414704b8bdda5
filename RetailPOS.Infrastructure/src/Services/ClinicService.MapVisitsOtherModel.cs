/*
 * Turns a query of clinic visits into visit DTOs, newest first, with patient, doctor and invoice
 * data loaded alongside. Panel customer names come from one extra lookup over the distinct panel
 * ids, and the projection fills them in from a dictionary.
 */
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    private async Task<List<ClinicVisitDto>> MapVisitsAsync(IQueryable<ClinicVisit> query, CancellationToken ct = default)
    {
        // Id breaks ties between visits with the same VisitDate, so their order stays fixed.
        var visits = await query
            .Include(v => v.Patient)
            .Include(v => v.Doctor)
            .Include(v => v.SalesInvoice)
            .OrderByDescending(v => v.VisitDate)
            .ThenByDescending(v => v.Id)
            .ToListAsync(ct);

        // Each panel id appears once; with no panel visits the list is empty and the lookup
        // returns an empty dictionary.
        var panelIds = visits.Where(r => r.PanelCustomerId.HasValue).Select(r => r.PanelCustomerId!.Value).Distinct().ToList();
        // IgnoreQueryFilters lets a panel customer hidden by global Customer filters still supply
        // its name; the read needs no tracking.
        var panels = await _db.Customers.AsNoTracking().IgnoreQueryFilters()
            .Where(c => panelIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // PanelName stays null when the visit has no panel id or the id is missing from the
        // lookup.
        return visits.Select(v => new ClinicVisitDto
        {
            Id = v.Id, VisitNo = v.VisitNo, VisitDate = v.VisitDate, TokenNo = v.TokenNo,
            PatientId = v.PatientId, PatientName = v.Patient.Name, PatientCode = v.Patient.Code,
            DoctorId = v.DoctorId, DoctorName = v.Doctor.Name,
            PaymentType = v.PaymentType,
            PanelCustomerId = v.PanelCustomerId,
            PanelName = v.PanelCustomerId.HasValue && panels.TryGetValue(v.PanelCustomerId.Value, out var pName) ? pName : null,
            PanelMemberNo = v.PanelMemberNo,
            ConsultationAmount = v.ConsultationAmount,
            OtherAmount = v.OtherAmount, DiscountAmount = v.DiscountAmount, VatAmount = v.VatAmount, TotalAmount = v.TotalAmount,
            CashPaid = v.CashPaid, CardPaid = v.CardPaid, PanelPaid = v.PanelPaid,
            DcAmount = v.DcAmount, ServiceChargeAmount = v.ServiceChargeAmount,
            Status = v.Status,
            InvoiceId = v.SalesInvoiceId,
            InvoiceNo = v.SalesInvoice != null ? v.SalesInvoice.InvoiceNo : null
        }).ToList();
    }
}
