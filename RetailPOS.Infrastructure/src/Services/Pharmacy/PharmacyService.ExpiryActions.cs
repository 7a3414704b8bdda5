using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

/// <summary>
/// The pharmacy desk's own logic: find a therapeutic alternative to a drug,
/// list nearly-expired batches, and write those batches off as a stock
/// adjustment or return them to the supplier.
/// </summary>
public partial class PharmacyService : IPharmacyService
{
    /// <summary>
    /// Links every product that has a free-text generic name but no generic id to a DrugGeneric,
    /// creating any that are missing. Returns the number of generics created, not the number of
    /// products linked.
    /// </summary>
    public async Task<int> ImportGenericsFromProductsAsync(CancellationToken ct = default)
    {
        var products = await _db.Products.Where(p =>
            p.DrugGenericId == null && p.GenericName != null && p.GenericName != ""
        ).ToListAsync(ct);

        // Adopt the entries that already exist rather than duplicating them,
        // matching names trimmed and case-insensitively.
        var known = (await _db.DrugGenerics.ToListAsync(ct))
            .GroupBy(g => g.Name.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        var created = 0;
        foreach (var product in products)
        {
            var name = product.GenericName!.Trim();
            // The query keeps only names that are not empty, but a name of spaces passes it and
            // trims to nothing here. Such a product stays unlinked.
            if (name.Length == 0)
            {
                continue;
            }

            var key = name.ToLowerInvariant();
            if (!known.TryGetValue(key, out var generic))
            {
                // The new entry keeps the trimmed name with the casing of the first product that
                // carried it. "Amoxicillin " and "AMOXICILLIN" give one entry named "Amoxicillin".
                generic = new DrugGeneric { Name = name };
                _db.DrugGenerics.Add(generic);
                // Register the unsaved entry at once, so later products with the same name in this
                // run reuse it instead of adding a duplicate.
                known[key] = generic;
                created++;
            }

            product.DrugGeneric = generic;
        }

        // One save commits the new generics and all the links together. With no matching products
        // this saves nothing and returns 0.
        await _db.SaveChangesAsync(ct);
        return created;
    }

    /// <summary>Letters and digits only, lower-cased.</summary>
    private static string Norm(string s) =>
        new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

#if LEGACY_DUPLICATE // another data model (StrengthDisplay, SalesPrice); GetAlternativesAsync of PharmacyService.Alternatives.cs stands
    public async Task<IReadOnlyList<DrugAlternativeDto>> GetAlternativesAsync(
        int productId, int warehouseId = 0, CancellationToken ct = default)
    {
        // Only active products can be offered as alternatives. The focus product below is read
        // without that filter, so an inactive product still gets its active alternatives.
        var products = _db.Products.AsNoTracking().Where(p => p.IsActive);

        var focus = await _db.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => new { p.DrugGenericId, p.GenericName, p.StrengthDisplay, p.DosageForm, p.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Product not found.");

        // Match by generic id when we have one; failing that, fall back to the
        // free-text generic name. Either way the strength when present and the
        // dosage form must agree.
        IQueryable<Product> query;
        if (focus.DrugGenericId != null)
        {
            // The product never lists itself as its own alternative.
            query = products.Where(p => p.Id != productId && p.DrugGenericId == focus.DrugGenericId);
        }
        else if (!string.IsNullOrWhiteSpace(focus.GenericName))
        {
            var generic = focus.GenericName;
            query = products.Where(p =>
                p.Id != productId &&
                p.GenericName != null &&
                p.GenericName == generic);
        }
        else
        {
            return [];
        }

        // A focus product with no strength on file puts no limit on strength, so alternatives of
        // every strength come back.
        if (!string.IsNullOrWhiteSpace(focus.StrengthDisplay))
        {
            query = query.Where(p => p.StrengthDisplay == focus.StrengthDisplay);
        }

        if (!string.IsNullOrWhiteSpace(focus.DosageForm))
        {
            query = query.Where(p => p.DosageForm == focus.DosageForm);
        }

        // Cheapest first. The label tests run in order and the first match wins, so a name
        // containing both "OTC" and "LIQ" is labelled "OTC". The last flag is true only when a
        // brand name is on file and differs from the product name, ignoring case.
        return await query
            .OrderBy(p => p.SalesPrice)
            .Select(p => new DrugAlternativeDto(
                p.Id,
                p.Name,
                p.GenericName!,
                p.Barcode,
                p.StrengthDisplay,
                p.DosageForm,
                p.SalesPrice,
                p.CostPrice,
                p.Name.Contains("OTC")
                    ? "OTC"
                    : p.Name.Contains("UNIVERSAL")
                        ? "Universal"
                        : p.Name.Contains("-ES")
                            ? "ES"
                            : p.Name.Contains("SPC")
                                ? "SPC"
                                : p.Name.Contains("-RAPID")
                                    ? "Rapid"
                                    : p.Name.Contains("LIQ")
                                        ? "LIQ"
                                        : p.Name.EndsWith("-E") || p.Name.Contains("-E ") || p.Name.Contains("-E/")
                                            ? "Essential"
                                            : "",
                (string.IsNullOrWhiteSpace(p.BrandName) ? p.Name : p.BrandName!).ToUpperInvariant()
                    != p.Name.ToUpperInvariant()))
            .ToListAsync(ct);
    }
#endif

#if LEGACY_DUPLICATE // another data model (batch receipt date, StrengthDisplay); PharmacyService.Stock.cs holds GetExpiryListAsync
    /// <summary>
    /// Every batch with stock left that expires within the window or has no expiry on file,
    /// oldest expiry first.
    /// </summary>
    public async Task<IReadOnlyList<ExpiryBatchDto>> GetExpiryListAsync(
        int daysAhead, bool includeExpired = true, CancellationToken ct = default)
    {
        var cutOff = DateTime.Today.AddDays(Math.Max(0, daysAhead));

        // Undated batches are placed by their receipt date. Among batches on the same date, those
        // with no receipt date come first, then the most recently received.
        return (await _db.ProductBatches.AsNoTracking()
            .Include(b => b.Product)
            .Where(b => b.QuantityOnHandBaseUnit > 0)
            .Where(b => b.Product.IsActive && b.Product.CostPrice >= PharmacyRules.MinimumOnFile)
            .Where(b => b.ExpiryDate != null
                ? b.ExpiryDate <= cutOff && (includeExpired || b.ExpiryDate >= DateTime.Today)
                // No expiry date on file for a received batch is a recording
                // gap, not a marker the drug will never age out.
                : b.ReceivedAt != null)
            .OrderBy(b => b.ExpiryDate ?? b.ReceivedAt!.Value)
            .ThenByDescending(b => b.ReceivedAt ?? DateTime.MaxValue)
            .ThenBy(b => b.Product.Name)
            .ToListAsync(ct))
            .ConvertAll(b => new ExpiryBatchDto(
                b.Id,
                b.ProductId,
                b.Product.Name,
                b.Product.DosageForm,
                b.Product.StrengthDisplay,
                b.BatchNo,
                b.ExpiryDate,
                b.ReceivedAt,
                b.ExpiryDate == null
                    ? PharmacyRules.DaysInStock(b.ReceivedAt, null)
                    : PharmacyRules.DaysUntilExpiry(b.ExpiryDate),
                b.Product.CostPrice,
                b.QuantityOnHandBaseUnit,
                b.Product.CostPrice * b.QuantityOnHandBaseUnit,
                true));
    }
#endif

    /// <summary>
    /// Any missing batch throws before anything is written. So either the whole set is adjusted or
    /// nothing is.
    /// </summary>
    public async Task<ExpiryActionResultDto> WriteOffAsync(
        ExpiryWriteOffDto dto, int userId, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Choose the batches to write off.");
        }

        var ids = dto.Lines.Select(l => l.BatchId).ToList();

        // The quantities read here are a snapshot taken before the adjustment. The test for full
        // write-off below compares against this snapshot.
        var batches = await _db.ProductBatches.AsNoTracking()
            .Include(b => b.Product)
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        var lines = new List<StockAdjustmentLineInputDto>();
        foreach (var line in dto.Lines)
        {
            if (!batches.TryGetValue(line.BatchId, out var batch))
            {
                throw new InvalidOperationException($"Batch {line.BatchId} not found.");
            }

            // Writing off less than the whole batch is allowed.
            // No quantity at all means the whole box went.
            var qty = line.QuantityBaseUnit > 0 ? line.QuantityBaseUnit : batch.QuantityOnHandBaseUnit;
            // This is reached when no quantity is given and the batch is already empty. That line
            // is dropped rather than sent as a zero adjustment.
            if (qty <= 0)
            {
                continue;
            }

            // An expiry in the past is expired; a future one is being shed
            // early, before the return window closes.
            var reason = batch.ExpiryDate is { } on && on.Date < DateTime.Today
                ? $"Expired {on:dd-MMM-yyyy}, batch {batch.BatchNo}"
                : $"Near expiry, batch {batch.BatchNo}";

            lines.Add(new StockAdjustmentLineInputDto(
                batch.ProductId,
                qty,
                batch.Product.CostPrice,
                reason,
                ProductBatchId: batch.Id));
        }

        if (lines.Count == 0)
        {
            throw new InvalidOperationException("Nothing left in those batches to write off.");
        }

        // The service owns the transaction and validates stock itself, so a
        // batch that has quietly run out fails here with a clear message.
        var result = await _adjustments.CreateAsync(
            new CreateStockAdjustmentDto(
                dto.WarehouseId,
                "Decrease",
                "Expired stock written off",
                string.IsNullOrWhiteSpace(dto.Notes) ? "Pharmacy expiry manager" : dto.Notes,
                lines),
            ct);

        // A box written off in full holds nothing, so it leaves the register;
        // what was only partly written off keeps its key and stays in the pack.
        foreach (var line in lines.Where(l => l.ProductBatchId is { } batchId && batches[batchId].QuantityOnHandBaseUnit <= l.QuantityBaseUnit))
        {
            // This runs only after the adjustment has been created, so a rejected adjustment
            // leaves the register untouched. For example, a batch holding 30 with 30 written off
            // is decommissioned; with 20 written off it stays.
            await PharmacyTrackTrace.DecommissionBatchAsync(
                _db, line.ProductBatchId!.Value, result.AdjustmentNo, ct);
        }

        // Write-off never skips a line quietly; every failure throws. So the list of skipped lines
        // is always empty.
        return new ExpiryActionResultDto([result.AdjustmentNo], []);
    }

    public async Task<ExpiryActionResultDto> ReturnToSupplierAsync(
        ExpiryReturnDto dto, int userId, CancellationToken ct = default)
    {
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Choose the batches to return.");
        }

        var ids = dto.Lines.Select(l => l.BatchId).ToList();

        var batches = await _db.ProductBatches.AsNoTracking()
            .Include(b => b.Product)
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        // Which purchase line delivered each batch. A batch can come in on
        // more than one invoice, and newest first makes the latest receipt
        // the default when several qualify.
        var purchaseLines = await _db.PurchaseInvoiceLines.AsNoTracking()
            .Include(l => l.Unit)
            .Include(l => l.PurchaseInvoice)
            .Where(l => l.ProductBatchId != null && ids.Contains(l.ProductBatchId.Value))
            .OrderByDescending(l => l.PurchaseInvoice.InvoiceDate)
            .ToListAsync(ct);

        // One purchase return per invoice, each refunding at that invoice's
        // own rate.
        var byInvoice = new Dictionary<int, List<PurchaseReturnLineInputDto>>();
        var skipped = new List<string>();

        foreach (var line in dto.Lines)
        {
            // Unlike write-off, an unknown batch is reported and skipped, and the rest still go
            // back.
            if (!batches.TryGetValue(line.BatchId, out var batch))
            {
                skipped.Add($"Batch {line.BatchId} not found");
                continue;
            }

            // Returning less than the batch is allowed, as with write-off,
            // but never more than the batch still holds.
            var qty = line.QuantityBaseUnit > 0
                ? Math.Min(line.QuantityBaseUnit, batch.QuantityOnHandBaseUnit)
                : batch.QuantityOnHandBaseUnit;

            // The lines are sorted newest invoice first, so this picks the latest receipt of the
            // batch.
            var source = purchaseLines.FirstOrDefault(pl => pl.ProductBatchId == batch.Id);
            // This is also reached when the batch has nothing left and no quantity was given.
            if (source is null || qty <= 0)
            {
                skipped.Add($"{batch.Product?.Name} batch {batch.BatchNo}: no purchase invoice to return it against - write it off instead");
                continue;
            }

            // The base unit is the product's, the unit the invoice carried can
            // be a box of ten.
            var rate = PharmacyRules.Rate(source.Unit, batch.Product);
            // This converts base units into the invoice's unit. At a rate of 10 per box, 25 base
            // units become 2.5 boxes, rounded to 4 decimals.
            var quantity = Math.Round(qty / rate, 4, MidpointRounding.AwayFromZero);
            var refund = PurchaseReturnService.RefundRate(source);

            // Lines are grouped by invoice so that each invoice gets exactly one return document.
            if (!byInvoice.TryGetValue(source.PurchaseInvoiceId, out var lines))
            {
                byInvoice[source.PurchaseInvoiceId] = lines = [];
            }

            lines.Add(new PurchaseReturnLineInputDto(
                source.Id,
                quantity,
                refund,
                batch.ExpiryDate is { } expiry ? $"Expired {expiry:dd-MMM-yyyy}" : "Expiry return"));
        }

        var docs = new List<string>();
        foreach (var (invoiceId, lines) in byInvoice)
        {
            // Only InvalidOperationException is caught. Any other exception escapes, and the
            // returns already created for earlier invoices stay in place.
            try
            {
                var result = await _returns.CreateReturnAsync(
                    new CreatePurchaseReturnDto(
                        invoiceId,
                        "Expired stock returned to distributor",
                        "CreditNote",
                        string.IsNullOrWhiteSpace(dto.Notes) ? "Pharmacy expiry manager" : dto.Notes,
                        lines),
                    userId,
                    ct);
                docs.Add(result.ReturnNo);
            }
            catch (InvalidOperationException ex)
            {
                // One invoice failing must not undo the others that succeeded,
                // and the tracker has to be shaken clear of the rejected edit
                // before anything else reads through this context.
                _db.ChangeTracker.Clear();
                // Every key in byInvoice came from a purchase line, so First always finds one.
                var invoiceNo = purchaseLines.First(pl => pl.PurchaseInvoiceId == invoiceId)
                    .PurchaseInvoice.InvoiceNo;
                skipped.Add($"{invoiceNo}: {ex.Message}");
            }
        }

        // The call throws only when no invoice succeeded. A partial success returns the documents
        // it made together with the reasons for each skip.
        if (docs.Count == 0 && skipped.Count > 0)
        {
            throw new InvalidOperationException("Nothing was returned. " + string.Join("; ", skipped));
        }

        return new ExpiryActionResultDto(docs, skipped);
    }

#if LEGACY_DUPLICATE // another data model (Patients, Doctors sets); PharmacyService.PatientsAndDoctors.cs holds the look-ups
    public async Task<IReadOnlyList<PharmacyPatientOptionDto>> SearchPatientsAsync(
        string? text, CancellationToken ct = default)
    {
        var query = _db.Patients.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Every token of a multi-word query must appear somewhere across
            // the three fields, in any order - so a name typed surname first
            // still matches, and a name plus phone digits finds by phone. An
            // All() over Any()s is beyond what the query translator accepts,
            // so the translatable shortlist comes back from the database
            // first and the token matching runs over those few.
            var tokens = text.ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The shortlist is filtered on the first token only and capped at 800 rows by name. A
            // patient who matches every token but sorts past row 800 is not found.
            var seeds = await query
                .Where(p => p.Name.Contains(tokens[0]) ||
                    (p.MRNo != null && p.MRNo.Contains(tokens[0])) ||
                    (p.ContactNumber != null && p.ContactNumber.Contains(tokens[0])))
                .OrderBy(p => p.Name)
                .Take(800)
                .ToListAsync(ct);
            // The tokens are already lower-case, so comparing them with lower-cased fields here
            // ignores case.
            return seeds
                .Where(p => tokens.All(token =>
                    p.Name.ToLowerInvariant().Contains(token) ||
                    (p.MRNo?.ToLowerInvariant().Contains(token) ?? false) ||
                    (p.ContactNumber?.ToLowerInvariant().Contains(token) ?? false)))
                .Take(20)
                .Select(PharmacyPatientOptionDto.From)
                .ToList();
        }
        // With no search text, this returns the first 20 patients by name.
        return (await query
            .OrderBy(p => p.Name)
            .Take(20)
            .ToListAsync(ct))
            .Select(PharmacyPatientOptionDto.From)
            .ToList();
    }
#endif

#if LEGACY_DUPLICATE // another data model; PharmacyService.PatientsAndDoctors.cs holds QuickAddPatientAsync
    public async Task<PharmacyPatientOptionDto> QuickAddPatientAsync(
        QuickPatientDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            throw new InvalidOperationException("Patient name is required.");
        }
        // The MR number is drawn before the save, so a failed save leaves that number unused.
        var mrNo = await NextPharmacyMrNoAsync(ct);
        var patient = new Patient
        {
            Name = dto.Name.Trim(),
            MRNo = mrNo,
            ContactNumber = dto.ContactNumber?.Trim(),
            Gender = dto.Gender ?? "Unknown",
            DateOfBirth = dto.DateOfBirth,
            AgeYears = dto.AgeYears,
            AgeMonths = dto.AgeMonths,
            AgeDays = dto.AgeDays,
            Weight = dto.Weight,
            WeightUnit = string.IsNullOrWhiteSpace(dto.WeightUnit) ? "kg" : dto.WeightUnit,
        };
        _db.Patients.Add(patient);
        await _db.SaveChangesAsync(ct);
        return PharmacyPatientOptionDto.From(patient);
    }
#endif

#if LEGACY_DUPLICATE // another data model; PharmacyService.PatientsAndDoctors.cs holds SearchDoctorsAsync
    public async Task<IReadOnlyList<PharmacyDoctorOptionDto>> SearchDoctorsAsync(
        string? text, CancellationToken ct = default)
    {
        var query = _db.Doctors.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The whole trimmed text is matched as one substring of the name or the
            // specialization. Unlike the patient search, it is not split into tokens.
            var term = text.Trim().ToLowerInvariant();
            return (await query
                .Where(d => d.Name.ToLowerInvariant().Contains(term) ||
                    (d.Specialization != null && d.Specialization.ToLowerInvariant().Contains(term)))
                .OrderBy(d => d.Name)
                .Take(20)
                .ToListAsync(ct))
                .Select(PharmacyDoctorOptionDto.From)
                .ToList();
        }
        return (await query
            .OrderBy(d => d.Name)
            .Take(20)
            .ToListAsync(ct))
            .Select(PharmacyDoctorOptionDto.From)
            .ToList();
    }
#endif

#if LEGACY_DUPLICATE // another data model; PharmacyService.PatientsAndDoctors.cs holds QuickAddDoctorAsync
    public async Task<PharmacyDoctorOptionDto> QuickAddDoctorAsync(
        QuickDoctorDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            throw new InvalidOperationException("Doctor name is required.");
        }
        var doctor = new Doctor
        {
            Name = dto.Name.Trim(),
            Specialization = dto.Specialization?.Trim(),
        };
        _db.Doctors.Add(doctor);
        await _db.SaveChangesAsync(ct);
        return PharmacyDoctorOptionDto.From(doctor);
    }
#endif

#if LEGACY_DUPLICATE // another data model (invoice patient and doctor); GetMedicationHistoryAsync of PharmacyService.MedicationHistory.cs stands
    public async Task<IReadOnlyList<MedicationHistoryRowDto>> GetMedicationHistoryAsync(
        int? patientId, string patientName, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
    {
        // The time of day is dropped. From 3 Mar 14:00 to 5 Mar gives 3 Mar 00:00 ≤ date < 6 Mar
        // 00:00.
        var fromUtc = fromDate.Date;
        // Inclusive "to" date: cover the entire day by +1 day and `<`.
        var toUtc = toDate.Date.AddDays(1);

        var query = _db.SalesInvoiceLines.AsNoTracking()
            .Include(l => l.SalesInvoice)
                .ThenInclude(s => s!.Patient)
            .Include(l => l.SalesInvoice)
                .ThenInclude(s => s!.Doctor)
            .Include(l => l.ProductBatch)
            .Include(l => l.Product)
            .Where(l => l.SalesInvoice!.InvoiceDate >= fromUtc && l.SalesInvoice.InvoiceDate < toUtc)
            .OrderByDescending(l => l.SalesInvoice!.InvoiceDate)
            .ThenBy(l => l.Product!.Name);

        // Prefer PatientId link; fall back to name match for legacy walk-ins
        // entered before the PatientId linkage was wired up.
        if (patientId != null)
        {
            // Where returns IQueryable, so it is cast back to the ordered type. The ordering set
            // above still applies to the filtered query.
            query = (IOrderedQueryable<SalesInvoiceLine>)query.Where(l => l.SalesInvoice!.PatientId == patientId);
        }
        else if (!string.IsNullOrWhiteSpace(patientName))
        {
            var pname = patientName.Trim();
            // Only the input is trimmed, so a stored name with extra spaces or different text does
            // not match.
            query = (IOrderedQueryable<SalesInvoiceLine>)query.Where(l => l.SalesInvoice!.PatientName == pname);
        }
        else
        {
            // No identifier at all: refuse rather than returning every sale
            // in the window, which would expose another patient's history
            // via date-range enumeration.
            return [];
        }

        var lines = await query.ToListAsync(ct);
        return lines.Select(l => new MedicationHistoryRowDto(
            Date: l.SalesInvoice!.InvoiceDate,
            ItemName: l.Product?.Name ?? "",
            StrengthDisplay: l.Product?.StrengthDisplay,
            Qty: l.Quantity,
            BatchNo: l.ProductBatch?.BatchNo,
            DoctorName: l.SalesInvoice.DoctorName,
            InvoiceNo: l.SalesInvoice.InvoiceNo
        )).ToList();
    }
#endif

    /// <summary>
    /// Prescriptions whose refill date falls within the next
    /// [daysAhead] days. Sorted earliest-due first so the most overdue
    /// rows lead the list.
    /// </summary>
    public async Task<IReadOnlyList<RefillDueDto>> GetRefillsDueAsync(
        int daysAhead, CancellationToken ct = default)
    {
        // A negative window counts as 0. There is no lower bound, so every overdue refill is
        // included however old it is.
        var until = DateTime.Today.AddDays(Math.Max(0, daysAhead));

        // Prescriptions with no refills left, or no due date, never appear.
        var prescriptions = await _db.Prescriptions.AsNoTracking()
            .Include(p => p.Lines)
                .ThenInclude(l => l.Product)
            .Where(p => p.RefillsAllowed > p.RefillsUsed &&
                        p.NextRefillDue != null &&
                        p.NextRefillDue <= until)
            .OrderBy(p => p.NextRefillDue)
            .ToListAsync(ct);

        // The medicine column joins the product names. Lines with no product are left out rather
        // than shown as blanks.
        return prescriptions.Select(p => new RefillDueDto(
            p.Id,
            p.PatientName,
            p.PatientPhone,
            p.DoctorName,
            p.PrescriptionDate,
            p.NextRefillDue,
            p.RefillsAllowed,
            p.RefillsUsed,
            // Days overdue; zero when due today or later.
            Math.Max(0, (DateTime.Today - p.NextRefillDue!.Value.Date).Days),
            p.LastReminderSentAt,
            string.Join(", ", p.Lines
                .Select(l => l.Product?.Name)
                .Where(n => n != null))
        )).ToList();
    }
}
