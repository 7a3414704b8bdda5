/*
 * Creates a clinic visit by checking the request, billing it through the sales invoice service,
 * and then saving the visit, its lines and any lab order. A request key makes the call repeatable:
 * a key already on file returns that stored visit and bills nothing new. The patient, doctor,
 * services, billing customer and warehouse are read without tracking and checked before the
 * invoice is made. Totals, line net amounts and the doctor share use pricing settings read once
 * per call. If saving the visit fails after the invoice exists, the invoice is voided and the
 * original error is rethrown.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    public async Task<ClinicVisitDto> CreateVisitAsync(CreateClinicVisitDto dto, CancellationToken ct = default)
    {
        // The request key is the only guard against billing twice when a client retries, so a
        // blank key is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(dto.RequestKey)) throw new InvalidOperationException("Missing request key.");

        // This lookup runs before the line checks, so a replayed key returns the stored visit even
        // if the resent lines would now fail validation.
        var existing = await _db.ClinicVisits.AsNoTracking()
            .FirstOrDefaultAsync(v => v.RequestKey == dto.RequestKey, ct);
        if (existing != null) return await GetVisitDtoAsync(existing.Id, ct);

        if (dto.Lines == null || dto.Lines.Count == 0) throw new InvalidOperationException("Add at least one service to the visit.");
        // Zero quantities are rejected. A line discount of exactly 0 or 100 is allowed, so a 100%
        // line is billed at nothing.
        if (dto.Lines.Any(l => l.Quantity <= 0)) throw new InvalidOperationException("Every quantity must be greater than zero.");
        if (dto.Lines.Any(l => l.UnitPrice < 0)) throw new InvalidOperationException("A price cannot be negative.");
        if (dto.Lines.Any(l => l.DiscountPct < 0 || l.DiscountPct > 100)) throw new InvalidOperationException("A line discount must be between 0 and 100%.");
        if (dto.DiscountAmount < 0) throw new InvalidOperationException("The discount cannot be negative.");

        // Pay-later cases on a clinic bill are billed to the panel account.
        var creditMode = dto.PaymentMode == "Credit";
        // "Credit" is tested on its own, so it is accepted whether or not PatientPaymentModes
        // lists it.
        if (!creditMode && !PatientPaymentModes.Contains(dto.PaymentMode))
            throw new InvalidOperationException($"Unknown payment method \"{dto.PaymentMode}\".");

        var patient = await _db.ClinicPatients.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == dto.PatientId && p.IsActive, ct)
            ?? throw new InvalidOperationException("Choose an active patient.");

        ClinicDoctor? doctor = null;
        if (dto.DoctorId != null)
        {
            doctor = await _db.ClinicDoctors.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == dto.DoctorId && d.IsActive, ct)
                ?? throw new InvalidOperationException("The doctor is missing or inactive.");
        }

        // Duplicate service ids are collapsed, so the count check below compares distinct ids with
        // rows found. For example, lines for services 5, 5 and 7 give ids [5, 7]; if service 7 or
        // its product is inactive, the dictionary holds 1 entry and the call throws.
        var ids = dto.Lines.Select(l => l.ServiceId).Distinct().ToList();
        var services = await _db.ClinicServiceItems.AsNoTracking()
            .Include(s => s.Product).ThenInclude(p => p.TaxRate)
            .Where(s => ids.Contains(s.Id) && s.IsActive && s.Product.IsActive)
            .ToDictionaryAsync(s => s.Id, ct);
        if (services.Count != ids.Count) throw new InvalidOperationException("One of the services is missing or inactive.");

        int? panelCustomerId = null;
        int customerId;
        if (creditMode)
        {
            // A panel given on the request wins over the patient's default panel; with neither, a
            // credit visit cannot be billed.
            var panel = dto.PanelCustomerId ?? patient.PanelCustomerId
                ?? throw new InvalidOperationException("Choose the panel / credit account to bill, or take payment from the patient.");
            panelCustomerId = panel;
            customerId = panelCustomerId.Value;
        }
        else
        {
            // Cash bills go to the walk-in customer.
            customerId = await _db.GetWalkInCustomerIdAsync(ct);
        }

        var customer = await _db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == customerId && c.IsActive, ct)
            ?? throw new InvalidOperationException("The billing account is missing or inactive.");

        // The main warehouse sorts first, then the lowest Id. With no active warehouse,
        // FirstOrDefault yields 0, which the next check catches.
        var warehouseId = await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive).OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.Id)
            .Select(w => w.Id).FirstOrDefaultAsync(ct);
        if (warehouseId == 0) throw new InvalidOperationException("No warehouse exists - add one first.");

        // A product with no tax rate is taxed at 0%.
        var prepared = dto.Lines.Select(l => (Line: l, Service: services[l.ServiceId],
            TaxPct: services[l.ServiceId].Product.TaxRate?.Rate ?? 0m)).ToList();

        var (vatEnabled, currencyDp) = await PricingAsync(ct);
        var (subtotal, vat) = Totals(
            prepared.Select(l => (l.Line.Quantity, l.Line.UnitPrice, l.Line.DiscountPct, l.TaxPct)), vatEnabled);
        var amount = subtotal + vat;
        // The bill discount is checked against the VAT-inclusive amount, not the subtotal.
        if (dto.DiscountAmount > amount) throw new InvalidOperationException("The discount is more than the bill.");

        // Example: amount 115.005, no discount, 2 currency decimals gives 115.01, because
        // midpoints round away from zero.
        var total = Math.Round(amount - dto.DiscountAmount, currencyDp, MidpointRounding.AwayFromZero);
        // The visit number is taken before the invoice is made so the invoice note can carry it.
        var visitNo = await NextVisitNoAsync(ct);

        var note = $"Clinic visit {visitNo} | Patient {patient.Name} ({patient.Mrn})"
            + (doctor == null ? "" : $" | Doctor {doctor.Name}")
            + (creditMode ? $" | Panel {customer.Name}{(string.IsNullOrWhiteSpace(patient.PanelMemberNo) ? "" : $" #{patient.PanelMemberNo}")}" : "");

        // Reuses the POS sales path, so stock, money lines, customer balances and
        // the ZATCA invoice all come from the code that already handles them.
        // Pharmacy fields stay empty - a clinic has no batches and no expiry.
        var invoice = await _sales.CreateInvoiceAsync(new CreateSalesInvoiceDto(
            CustomerId: customerId,
            WarehouseId: warehouseId,
            ShiftSessionId: dto.ShiftSessionId,
            SalesPersonUserId: dto.UserId,
            PriceType: "Retail Price",
            DiscountAmount: dto.DiscountAmount,
            PaymentMode: creditMode ? "Credit" : dto.PaymentMode,
            AmountPaid: creditMode ? 0m : total,
            Notes: note,
            Lines: prepared.Select(l => new SalesInvoiceLineInputDto(
                ProductId: l.Service.ProductId,
                ProductBatchId: null,
                Qty: l.Line.Quantity,
                UnitId: l.Service.Product.BaseUnitId,
                UnitPrice: l.Line.UnitPrice,
                DiscountPct: l.Line.DiscountPct,
                TaxPct: l.TaxPct)).ToList(),
            MoneyAccountId: creditMode ? null : dto.MoneyAccountId), ct);

        // Declared outside the try so the final reload can use the Id saved inside it.
        var savedVisitId = 0;
        try
        {
            // Doctor's cut is calculated on the billed price less the bill discount,
            // pro-rated across the lines.
            var doctorBase = 0m;
            foreach (var (line, service, taxPct) in prepared)
            {
                // Only lines whose service has DoctorShareApplies add to the base, and only their
                // taxable amount, so VAT never reaches the doctor's share.
                var lineAmounts = VatLineCalculator.Compute(line.Quantity, line.UnitPrice, line.DiscountPct, taxPct, vatEnabled);
                if (service.DoctorShareApplies) doctorBase += lineAmounts.TaxableAmount;
            }
            // Example: amount 200, discount 20, base 100 gives 100 × 0.9 = 90. The guard avoids
            // dividing by zero on an all-free bill.
            if (amount > 0) doctorBase *= 1 - dto.DiscountAmount / amount;
            doctorBase = Math.Round(doctorBase, 2, MidpointRounding.AwayFromZero);
            // With SharePct 40, the base of 90 gives 36.00. Without a doctor the amount is 0, and
            // the stored base is set to 0 below.
            var doctorAmount = doctor == null ? 0m : Math.Round(doctorBase * doctor.SharePct / 100m, 2, MidpointRounding.AwayFromZero);

            var visit = new ClinicVisit
            {
                VisitNo = visitNo,
                PatientId = patient.Id,
                DoctorId = doctor?.Id,
                VisitDate = DateTime.Now,
                Status = ClinicVisitStatus.Open,
                Complaint = Opt(dto.Complaint),
                Notes = Opt(dto.Notes),
                SalesInvoiceId = invoice.Id,
                PanelCustomerId = panelCustomerId,
                DoctorShareBase = doctor == null ? 0m : doctorBase,
                DoctorShareAmount = doctorAmount,
                RequestKey = dto.RequestKey,
                Lines = prepared.Select(l =>
                {
                    // Recomputed with the same inputs as the share loop, so each NetAmount equals
                    // the taxable amount used there.
                    var lineAmounts = VatLineCalculator.Compute(l.Line.Quantity, l.Line.UnitPrice,
                        l.Line.DiscountPct, l.TaxPct, vatEnabled);
                    return new ClinicVisitLine
                    {
                        ClinicServiceItemId = l.Service.Id,
                        Quantity = l.Line.Quantity,
                        UnitPrice = l.Line.UnitPrice,
                        DiscountPct = l.Line.DiscountPct,
                        TaxPct = l.TaxPct,
                        NetAmount = lineAmounts.TaxableAmount
                    };
                }).ToList()
            };
            _db.ClinicVisits.Add(visit);

            // The factory may return null when no lab order is needed.
            var order = await LabOrderFactory.BuildAsync(_db, patient.Id,
                prepared.Select(l => l.Service.Id), doctor?.Id,
                dto.ReferrerName, visit.VisitDate, ct);
            if (order != null)
            {
                // The order is linked through the navigation property, because the visit has no Id
                // until it is saved; Entity Framework fills the key when both are inserted.
                order.Visit = visit;
                _db.LabOrders.Add(order);
            }

            // One save writes the visit, its lines and the lab order together.
            await _db.SaveChangesAsync(ct);

            // Entity Framework fills the Id on the entity once the insert succeeds.
            savedVisitId = visit.Id;
        }
        catch (Exception)
        {
            // The DB insert failed but ZATCA/stock may have already happened - void
            // the invoice so we never leave a sale without its visit record.
            _db.ChangeTracker.Clear();
            // The tracker has just been cleared, so the failed visit and lab order entities are no
            // longer pending on this context.
            try
            {
                // CancellationToken.None lets the void run even when the request was cancelled.
                // Errors from the void are dropped so the original failure is the one reported.
                await _sales.VoidInvoiceAsync(invoice.Id, dto.UserId,
                    $"Clinic visit {visitNo} could not be saved", CancellationToken.None);
            }
            catch { }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }

        // Reloads through the same method the replay path uses, so a first call and a retry return
        // the same shape.
        return await GetVisitDtoAsync(savedVisitId, ct);
    }
}
