using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<MedicationHistoryRowDto>> GetMedicationHistoryAsync(
        int? patientId,
        string? patientName,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct = default)
    {
        // Adding a day gives an exclusive upper bound, so the whole of toDate counts whatever its
        // time. A toDate of 15:00 becomes midnight at the start of the next day.
        var to = toDate.Date.AddDays(1);

        IQueryable<PharmacySaleDetail> q = _db.PharmacySaleDetails.AsNoTracking()
            .Where(d =>
                (int)d.SalesInvoice.Status == 2
                && d.SalesInvoice.InvoiceDate >= fromDate.Date
                && d.SalesInvoice.InvoiceDate < to);

        // A patient id takes precedence over a name. With neither, the result is empty rather than
        // every patient.
        if (patientId != null)
            q = q.Where(d => d.PatientId == patientId);
        else if (!string.IsNullOrWhiteSpace(patientName))
        {
            var needle = patientName.Trim();
            q = q.Where(d => d.PatientName != null && d.PatientName.Contains(needle));
        }
        else
            return Array.Empty<MedicationHistoryRowDto>();

        var invoiceMeta = await q.Select(d => new { d.SalesInvoiceId, d.DoctorName }).ToListAsync(ct);
        var invoiceIds = invoiceMeta.Select(x => x.SalesInvoiceId).ToList();
        // An invoice can have several detail rows, and the first row's doctor name is used for the
        // whole invoice. Repeated ids in invoiceIds do not duplicate lines.
        var doctorOf = invoiceMeta.GroupBy(x => x.SalesInvoiceId).ToDictionary(g => g.Key, g => g.First().DoctorName);

        // Returns every line of each matching invoice, not only the lines tied to a detail row.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => invoiceIds.Contains(l.SalesInvoiceId))
            .Select(l => new
            {
                l.SalesInvoiceId,
                InvoiceDate = l.SalesInvoice.InvoiceDate,
                InvoiceNo = l.SalesInvoice.InvoiceNo,
                l.ProductId,
                ProductName = l.Product.Name,
                GenericName = l.Product.GenericName,
                l.Qty,
                Unit = l.Unit != null ? l.Unit.Abbreviation : "",
                l.LineTotal,
                BatchNo = l.ProductBatch != null ? l.ProductBatch.BatchNo : null
            })
            .ToListAsync(ct);

        // Sorting happens in memory, and lines with equal dates keep no guaranteed order.
        return lines
            .OrderByDescending(r => r.InvoiceDate)
            .Select(r => new MedicationHistoryRowDto(
                r.InvoiceDate,
                r.InvoiceNo,
                r.ProductId,
                r.ProductName,
                r.GenericName,
                r.Qty,
                r.Unit,
                r.LineTotal,
                doctorOf.GetValueOrDefault(r.SalesInvoiceId),
                r.BatchNo))
            .ToList();
    }

#if LEGACY_DUPLICATE // another data model (insurance companies); GetPanelsAsync of PharmacyService.PanelsAndProductInfo.cs stands
    public async Task<IReadOnlyList<PharmacyPanelDto>> GetPanelsAsync(bool includeInactive, CancellationToken ct = default)
    {
        var panels = await _db.PharmacyPanels.AsNoTracking()
            .Where(x => includeInactive || x.IsActive)
            .Select(x => new { x.Id, x.CommercialInsuranceCompanyId, x.Name, x.DefaultDiscountPercent, x.DefaultMarkupPercent, x.SupportsC2, x.PricingMode, x.IsActive })
            .ToListAsync(ct);

        var results = new List<PharmacyPanelDto>(panels.Count);
        foreach (var x in panels)
        {
            // A null pricing mode is treated as "CENT".
            string c = x.PricingMode ?? "CENT";
            results.Add(new PharmacyPanelDto(x.Id, x.CommercialInsuranceCompanyId, x.Name, x.DefaultDiscountPercent, x.DefaultMarkupPercent, x.SupportsC2, c, x.IsActive,
                !string.Equals(c, "CENT", StringComparison.OrdinalIgnoreCase) && x.CommercialInsuranceCompanyId > 0
                    ? await ResolvePricingFactorFromAreaAndFormulasAsync(x.CommercialInsuranceCompanyId, c, includeInactive: includeInactive, ct: ct)
                    : 1m));
        }
        return results;
    }
#endif
}
