/*
 * Builds the printable drug labels for one sales invoice, one label per invoice line whose product
 * is not flagged as a service. It loads the invoice with its lines' products, generics, units and
 * batches and its customer. It then loads the invoice's pharmacy sale detail and, when that detail
 * names a prescription, that prescription's dosage for each product. Each label's visibility flags
 * come from the pharmacy settings.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Data;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<DrugLabelDto>> GetDrugLabelsAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        var inv = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Lines)
            .ThenInclude(l => l.Product)
            .ThenInclude(p => p!.DrugGeneric)
            .Include(i => i.Lines)
            .ThenInclude(l => l.Unit)
            .Include(i => i.Lines)
            .ThenInclude(l => l.ProductBatch)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct);
        // An unknown invoice id yields an empty list rather than an error.
        if (inv == null)
            return Array.Empty<DrugLabelDto>();

        var detail = await _db.PharmacySaleDetails.AsNoTracking()
            .FirstOrDefaultAsync(d => d.SalesInvoiceId == salesInvoiceId, ct);

        // With no sale detail or no prescription id the list is empty, so every label falls back
        // to the invoice line's own dosage.
        var rxDosage = detail?.PrescriptionId is { } rxId
            ? await _db.PrescriptionLines.AsNoTracking()
                .Where(l => l.PrescriptionId == rxId)
                .Select(l => new { l.ProductId, l.Dosage })
                .ToListAsync(ct)
            : [];

        // A null setting falls back to a fixed business name.
        var shop = await _settings.GetValueAsync("General.BusinessName", ct) ?? "QuadeLia";
        var phone = await _settings.GetValueAsync("General.BusinessPhone", ct);
        var s = await GetSettingsAsync(ct);
        // The patient name prefers the sale detail, then the invoice customer, else an empty
        // string; the same value is passed to the warning builder.
        var patient = detail?.PatientName ?? inv.Customer?.Name ?? "";

        // The batch number prefers the batch record over the line, but the expiry date prefers the
        // line over the batch. Only the first prescription line for a product supplies its dosage.
        // Each Show flag is on only when its setting equals exactly 1.
        return inv.Lines.Where(l => l.Product != null && !l.Product.IsService)
            .Select(l => new DrugLabelDto
            {
                PharmacyName = shop,
                DrugName = l.Product!.Name,
                GenericName = l.Product.DrugGeneric?.Name,
                BatchNumber = l.ProductBatch?.BatchNumber ?? l.BatchNumber,
                ExpiryDate = l.ExpiryDate ?? l.ProductBatch?.ExpiryDate,
                Dosage = rxDosage.FirstOrDefault(r => r.ProductId == l.Product.Id)?.Dosage ?? l.Dosage,
                Frequency = l.Dosage,
                Quantity = l.Qty,
                Instructions = detail?.Notes,
                PatientName = patient,
                PrintDate = DateTime.Today,
                ShowPharmacyName = s.ShowPharmacyNameOnLabel == 1,
                ShowDrugName = s.ShowDrugNameOnLabel == 1,
                ShowGenericName = s.ShowGenericNameOnLabel == 1,
                ShowBatchNumber = s.ShowBatchOnLabel == 1,
                ShowExpiryDate = s.ShowExpiryOnLabel == 1,
                ShowDosage = s.ShowDosageOnLabel == 1,
                ShowFrequency = s.ShowFrequencyOnLabel == 1,
                ShowQuantity = s.ShowQuantityOnLabel == 1,
                ShowInstructions = s.ShowInstructionsOnLabel == 1,
                ShowPatientName = s.ShowPatientNameOnLabel == 1,
                ShowPrintDate = s.ShowPrintDateOnLabel == 1,
                ShowPharmacist = s.ShowPharmacistOnLabel == 1,
                Warnings = BuildLabelWarnings(l, patient)
            })
            .ToList();
    }
}
