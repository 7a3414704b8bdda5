/*
 * Applies pharmacy sale policy around checkout. It reads and writes the policy as prefixed system
 * settings, turns a planned sale into Warn and Block alerts, splits batchless lines across batches
 * with the earliest expiry first, and records the patient, doctor, insurance and refill side of a
 * sale. EnforceAsync chains LoadSettingsAsync into EvaluateAsync and throws an
 * InvalidOperationException that joins the blocking messages, which stops the posting path.
 * AllocateBatchesAsync rewrites invoice lines before posting. SaveDetailAsync runs once the
 * invoice has its final status and commits the detail row and any refill change in one
 * SaveChangesAsync. Evaluation and allocation only read, through no-tracking queries.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

/// <summary>Pharmacy sale rules: settings, dispensing checks, batch allocation and sale detail capture.</summary>
public static class PharmacyRules
{
    /// <summary>Rule levels ("Off" | "Warn" | "Require") and the alert severity that stops a sale ("Block").</summary>
    public const string Off = "Off", Warn = "Warn", Require = "Require", Block = "Block";

    /// <summary>
    /// Prefix for every key this class reads or writes, so "RxRule" is stored as "Pharmacy.RxRule".
    /// </summary>
    private const string P = "Pharmacy.";

    #region Settings

    /// <summary>
    /// Each value falls back to the default of a parameterless PharmacySettingsDto when the stored
    /// text is missing or does not parse. For example, a stored "-5" for NearExpiryWarnDays fails
    /// ParseInt's n &gt;= 0 test and yields the default.
    /// </summary>
    public static async Task<PharmacySettingsDto> LoadSettingsAsync(ISystemSettingsService settings, CancellationToken ct = default)
    {
        // Local helper that adds the prefix. Each await reads one key, so the settings load one
        // after another in argument order.
        async Task<string?> G(string k) => await settings.GetValueAsync(P + k, ct);
        // Default-constructed DTO, used only as the source of fallback values.
        var d = new PharmacySettingsDto();

        // ReorderSalesDays must also be above zero, so a stored "0" is replaced by the default.
        // TrackTraceAuthority keeps only the two accepted codes, and anything else loads as null.
        // LabelFooter and ShopGln are taken as stored.
        return new PharmacySettingsDto(
            RxRule:                   ParseRule(await G("RxRule"),                   d.RxRule),
            ControlledRule:           ParseRule(await G("ControlledRule"),           d.ControlledRule),
            RequirePharmacistOnDuty:  ParseBool(await G("RequirePharmacistOnDuty"),  d.RequirePharmacistOnDuty),
            NearExpiryWarnDays:       ParseInt(await G("NearExpiryWarnDays"),        d.NearExpiryWarnDays),
            BlockNearExpiryDays:      ParseInt(await G("BlockNearExpiryDays"),       d.BlockNearExpiryDays),
            BlockAboveMrp:            ParseBool(await G("BlockAboveMrp"),            d.BlockAboveMrp),
            AllergyWarnings:          ParseBool(await G("AllergyWarnings"),          d.AllergyWarnings),
            PrintLabelsAfterSale:     ParseBool(await G("PrintLabelsAfterSale"),     d.PrintLabelsAfterSale),
            LabelFooter:              await G("LabelFooter"),
            ReorderSalesDays:         ParseInt(await G("ReorderSalesDays"),          d.ReorderSalesDays) is var rd && rd > 0             ? rd : d.ReorderSalesDays,
            ReorderCoverDays:         ParseInt(await G("ReorderCoverDays"),          d.ReorderCoverDays),
            InteractionWarnings:      ParseBool(await G("InteractionWarnings"),      d.InteractionWarnings),
            BlockContraindicated:     ParseBool(await G("BlockContraindicated"),     d.BlockContraindicated),
            TrackTraceEnabled:        ParseBool(await G("TrackTraceEnabled"),        d.TrackTraceEnabled),
            TrackTraceAuthority:      await G("TrackTraceAuthority") is { } auth && (auth == "SFDA-RSD" || auth == "DRAP")
                                          ? auth : null,
            ShopGln:                  await G("ShopGln"));
    }

    /// <summary>
    /// Writes each key as text, one call at a time in a fixed order. ValidRule throws on a level
    /// other than Off, Warn or Require. An invalid RxRule therefore stops the save before any key
    /// is written, while an invalid ControlledRule throws after RxRule has been stored.
    /// </summary>
    public static async Task SaveSettingsAsync(ISystemSettingsService settings, PharmacySettingsDto s, CancellationToken ct = default)
    {
        await settings.SetValueAsync(P + "RxRule",                   ValidRule(s.RxRule), ct);
        await settings.SetValueAsync(P + "ControlledRule",           ValidRule(s.ControlledRule), ct);
        // bool.ToString writes "True" or "False", which bool.TryParse in ParseBool reads back
        // without regard to case.
        await settings.SetValueAsync(P + "RequirePharmacistOnDuty",  s.RequirePharmacistOnDuty.ToString(), ct);
        // Negative day counts are clamped to 0. A 0 in either expiry setting turns that check off
        // in EvaluateAsync.
        await settings.SetValueAsync(P + "NearExpiryWarnDays",       Math.Max(0, s.NearExpiryWarnDays).ToString(), ct);
        await settings.SetValueAsync(P + "BlockNearExpiryDays",      Math.Max(0, s.BlockNearExpiryDays).ToString(), ct);
        await settings.SetValueAsync(P + "BlockAboveMrp",            s.BlockAboveMrp.ToString(), ct);
        await settings.SetValueAsync(P + "AllergyWarnings",          s.AllergyWarnings.ToString(), ct);
        await settings.SetValueAsync(P + "PrintLabelsAfterSale",     s.PrintLabelsAfterSale.ToString(), ct);
        await settings.SetValueAsync(P + "LabelFooter",              s.LabelFooter ?? string.Empty, ct);
        // Sales days are floored at 1, so the value passes the above-zero test on load. Cover days
        // may be 0.
        await settings.SetValueAsync(P + "ReorderSalesDays",         Math.Max(1, s.ReorderSalesDays).ToString(), ct);
        await settings.SetValueAsync(P + "ReorderCoverDays",         Math.Max(0, s.ReorderCoverDays).ToString(), ct);
        await settings.SetValueAsync(P + "InteractionWarnings",      s.InteractionWarnings.ToString(), ct);
        await settings.SetValueAsync(P + "BlockContraindicated",     s.BlockContraindicated.ToString(), ct);
        await settings.SetValueAsync(P + "TrackTraceEnabled",        s.TrackTraceEnabled.ToString(), ct);
        await settings.SetValueAsync(
            P + "TrackTraceAuthority",
            s.TrackTraceAuthority is "SFDA-RSD" or "DRAP"
                ? s.TrackTraceAuthority : string.Empty, ct);  // any other authority stores as "not set"
        // The GLN is trimmed, and null is stored as an empty string.
        await settings.SetValueAsync(P + "ShopGln",                  s.ShopGln?.Trim() ?? string.Empty, ct);
    }

    #endregion

    #region Evaluation

    /// <summary>Base-unit multiplier for a unit of measure, from its Conversion Rate; one unit per base unit if invalid or missing.</summary>
    internal static decimal Rate(Unit? unit, Product product) =>
        unit is not null && unit.Id != product.BaseUnitId && unit.ConversionRate > 0 ? unit.ConversionRate
                                                                                     : 1m;

    /// <summary>True when the checkout names a prescription, or names both a patient and a doctor — i.e. a prescription trail exists.</summary>
    private static bool HasPrescriptionInfo(PharmacySaleInfoDto? info) =>
        info is not null &&
        (info.PrescriptionId.HasValue ||
         ((info.PatientId.HasValue || !string.IsNullOrWhiteSpace(info.PatientName)) &&
          (info.DoctorId.HasValue  || !string.IsNullOrWhiteSpace(info.DoctorName))));

    /// <summary>
    /// Evaluates a sale against the policy. <paramref name="lines"/> carry the planned dispensing —
    /// product, batch (or null for "FEFO will choose") and quantity expressed in the line's unit.
    /// </summary>
    public static async Task<List<PharmacyAlertDto>> EvaluateAsync(
        RetailPosDbContext db, PharmacySettingsDto s,
        IReadOnlyList<PharmacyCheckLineDto> lines, PharmacySaleInfoDto? info, CancellationToken ct = default)
    {
        var alerts = new List<PharmacyAlertDto>();
        // An empty cart yields no alerts and runs no query, not even the serial check.
        if (lines.Count == 0) return alerts;

        // Every issue from the serial check becomes a Block alert with no product id, added before
        // any policy rule runs.
        foreach (var serialAlert in await PharmacyTrackTrace.CheckSaleSerialsAsync(db, lines.Select(l => l.ProductId), info?.Packs, ct))
            alerts.Add(new PharmacyAlertDto(Block, "Serial", null, serialAlert));

        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        // Products load once into a dictionary keyed by id. A line whose product is not found is
        // skipped by the MRP check and named by its id in expiry messages.
        var products = await db.Products.AsNoTracking()
            .Include(p => p.SalesUnit)   // the line's unit may not be the product's sales unit — used to rescale the MRP
            .Include(p => p.DrugGeneric) // the allergy group lives on the generic, resolved once per product
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        // Only batches chosen on a line are loaded. Lines left to FEFO have no batch here and get
        // no expiry check.
        var batchIds = lines.Where(l => l.ProductBatchId is not null).Select(l => l.ProductBatchId!.Value).Distinct().ToList();
        // Skips the query entirely when no line names a batch.
        var batches = batchIds.Count == 0
            ? new Dictionary<int, ProductBatch>()
            : await db.ProductBatches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);

        var unitIds = lines.Select(l => l.UnitId).Distinct().ToList();
        // Units used for MRP rescaling. A unit id that is not found becomes null, and Rate then
        // treats the line as one base unit.
        var units = await db.Units.AsNoTracking().Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        // Computed once for the whole sale, so one prescription trail satisfies the Rx and
        // controlled rules for every product.
        bool hasRxInfo = HasPrescriptionInfo(info);
        // Set for any scheduled product, even when its rule is Off or prescription info is
        // present, so the pharmacist-on-duty check still applies.
        bool anyControlledOrRx = false;

        foreach (var p in products.Values)
        {
            if (p.DrugSchedule == DrugSchedule.None) continue;
            anyControlledOrRx = true;

            // Controlled products follow ControlledRule, and every other schedule except None
            // follows RxRule.
            var rule = p.DrugSchedule == DrugSchedule.Controlled ? s.ControlledRule : s.RxRule;
            // A rule of Off, or a prescription trail, means no alert for this product.
            if (rule == Off || hasRxInfo) continue;
            var what = p.DrugSchedule == DrugSchedule.Controlled ? "a controlled drug" : "a prescription-only medicine";
            // Require maps to Block, and any other level that is not Off maps to Warn.
            alerts.Add(new PharmacyAlertDto(rule == Require ? Block : Warn,
                p.DrugSchedule == DrugSchedule.Controlled ? "Controlled" : "Rx",
                p.Id, $"{p.Name} is {what} - enter the patient and doctor, or load the prescription."));
        }

        // The duty query runs only when a scheduled product is present and the setting is on. An
        // open shift is one with no EndedAt.
        if (anyControlledOrRx && s.RequirePharmacistOnDuty
            && !await db.PharmacistDutyShifts.AsNoTracking().AnyAsync(d => d.EndedAt == null, ct))
            alerts.Add(new PharmacyAlertDto(Block, "Pharmacist", null,
                "No pharmacist is on duty - start a pharmacist duty shift before selling prescription or controlled medicines."));

        // Batch life: expired and near-expiry, per line, against the batch's own expiry.
        var today = DateTime.Today;
        foreach (var line in lines.Where(l => l.ProductBatchId is not null))
        {
            // A line is skipped when its batch was not found or has no expiry date.
            if (!batches.TryGetValue(line.ProductBatchId!.Value, out var batch) || batch.ExpiryDate is null) continue;
            var exp = batch.ExpiryDate.Value.Date;
            var name = products.TryGetValue(line.ProductId, out var pr) ? pr.Name : $"Product {line.ProductId}";
            // Whole days between two midnights. A batch expiring today gives 0 and is still
            // sellable unless a near-expiry threshold covers it, while one that expired yesterday
            // gives -1.
            var days = (exp - today).Days;

            // Checks run from strictest to mildest and only the first match is reported. With
            // BlockNearExpiryDays 30 and NearExpiryWarnDays 90, 20 days blocks, 60 days warns and
            // 120 days passes.
            if (days < 0)
                alerts.Add(new PharmacyAlertDto(Block, "Expired", line.ProductId,
                    $"{name}: batch {batch.BatchNo} expired on {exp:d MMM yyyy} - cannot be sold."));
            else if (s.BlockNearExpiryDays > 0 && days <= s.BlockNearExpiryDays)
                alerts.Add(new PharmacyAlertDto(Block, "NearExpiry", line.ProductId,
                    $"{name}: batch {batch.BatchNo} expires on {exp:d MMM yyyy} ({days} days) - too close to expiry to sell."));
            else if (s.NearExpiryWarnDays > 0 && days <= s.NearExpiryWarnDays)
                alerts.Add(new PharmacyAlertDto(Warn, "NearExpiry", line.ProductId,
                    $"{name}: batch {batch.BatchNo} expires on {exp:d MMM yyyy} ({days} days)."));
        }

        // Price against MRP, both normalised to the product's base unit (the MRP is set per sales unit).
        foreach (var line in lines)
        {
            if (!products.TryGetValue(line.ProductId, out var product)) continue;
            // The chosen batch's own MRP wins. Batchless lines, and batches without an MRP, use
            // the product's MRP.
            decimal? mrp = line.ProductBatchId is not null && batches.TryGetValue(line.ProductBatchId.Value, out var b) && b.MaxRetailPrice is not null
                         ? b.MaxRetailPrice : product.MaxRetailPrice;
            // A missing, zero or negative MRP gives nothing to compare against.
            if (mrp is null or <= 0) continue;

            decimal saleFactor = Rate(product.SalesUnit, product);
            decimal unitFactor = Rate(units.GetValueOrDefault(line.UnitId), product);
            // The MRP is per sales unit, so it is divided by the sales unit's factor and
            // multiplied by the line unit's factor. Example: an MRP of 120 per box with factor 10,
            // sold in base units (factor 1), gives 120 / 10 * 1 = 12.00.
            decimal mrpForUnit = Math.Round(mrp.Value / saleFactor * unitFactor, 2, MidpointRounding.AwayFromZero);

            // The 0.004 allowance absorbs sub-cent differences from rounding: 12.004 passes
            // against 12.00, but 12.01 does not.
            if (line.UnitPrice <= mrpForUnit + 0.004m)
                continue;

            // One alert per offending line, so a product on two overpriced lines is reported
            // twice. BlockAboveMrp chooses Block or Warn.
            alerts.Add(new PharmacyAlertDto(s.BlockAboveMrp ? Block : Warn, "Mrp", product.Id,
                $"{product.Name}: price {line.UnitPrice:N2} is above the printed retail price (MRP) {mrpForUnit:N2}."));
        }

        // Allergy: the item's name or generic mentions something on the patient's allergy list.
        if (s.AllergyWarnings && info?.PatientId is { } pid)
        {
            // Reads only the allergy text. A missing patient gives null, which SplitAllergies
            // turns into an empty list.
            var allergyList = await db.ClinicPatients.AsNoTracking().Where(x => x.Id == pid).Select(x => x.Allergies).FirstOrDefaultAsync(ct);
            // Tokens shorter than three characters and the none, nil and nkda markers are dropped,
            // so an allergy field of "None" produces no warnings.
            var allergies = SplitAllergies(allergyList);
            if (allergies.Count > 0)
                foreach (var product in products.Values)
                {
                    // The saved generic name may be empty while the allergy is filed against the generic or the product.
                    var hay = string.Join(" | ", new[] { product.Name, product.GenericName,
                        product.DrugGeneric?.Name, product.DrugGeneric?.AllergyGroup }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    // Matching is by substring, without regard to case, against the joined names.
                    // Only the first matching allergy is reported per product, and allergy alerts
                    // are always Warn.
                    if (allergies.FirstOrDefault(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase)) is { } hit)
                        alerts.Add(new PharmacyAlertDto(Warn, "Allergy", product.Id,
                            $"{product.Name}: the patient is allergic to {hit}."));
                }
        }

        if (s.InteractionWarnings)
            alerts.AddRange(await InteractionAlertsAsync(db, s, products.Values.ToList(), info?.PatientId, ct));
        return alerts;
    }

    /// <summary>Interaction warnings from the interaction table. Contraindicated pairs block only when that switch is on.</summary>
    private static async Task<List<PharmacyAlertDto>> InteractionAlertsAsync(
        RetailPosDbContext db, PharmacySettingsDto s, List<Product> cart, int? patientId, CancellationToken ct)
    {
        var alerts = new List<PharmacyAlertDto>();
        var cartGenerics = cart.Where(p => p.DrugGenericId is not null)
            .Select(p => (Id: p.DrugGenericId!.Value, p.Name)).ToList();
        // Nothing is returned when no cart product has a generic, or when the interaction table is
        // empty. This also avoids the patient-history queries.
        if (cartGenerics.Count == 0 || !await db.DrugInteractions.AsNoTracking().AnyAsync(ct))
            return alerts;

        // The patient's recent course (last 90 days): generics only, for pairs the cart does not carry.
        var recent = new List<(int Id, string Name)>();
        if (patientId is { } pid)
        {
            // The window starts at midnight 90 days ago. It counts only posted invoices that carry
            // a pharmacy detail for this patient.
            var since = DateTime.Today.AddDays(-90);
            var invoiceIds = await db.PharmacySaleDetails.AsNoTracking()
                .Where(d => d.PatientId == pid && d.SalesInvoice.Status == SalesInvoiceStatus.Posted
                         && d.SalesInvoice.InvoiceDate >= since)
                .Select(d => d.SalesInvoiceId).ToListAsync(ct);
            // Generics are taken from every line of those invoices and are distinct by generic id
            // and product name, so one generic can appear under several names.
            if (invoiceIds.Count > 0)
                recent = (await db.SalesInvoiceLines.AsNoTracking()
                    .Where(l => invoiceIds.Contains(l.SalesInvoiceId) && l.Product.DrugGenericId != null)
                    .Select(l => new { Id = l.Product.DrugGenericId!.Value, l.Product.Name })
                    .Distinct().ToListAsync(ct))
                    .Select(x => (x.Id, x.Name)).ToList();
        }

        // Only rows whose two generics are both among the cart or recent ones are loaded. This
        // includes pairs where both sides are only recent, and the matching below drops those.
        var ids = cartGenerics.Select(c => c.Id).Concat(recent.Select(r => r.Id)).Distinct().ToList();
        var rows = await db.DrugInteractions.AsNoTracking()
            .Include(i => i.GenericA).Include(i => i.GenericB)
            .Where(i => i.IsActive && ids.Contains(i.GenericAId) && ids.Contains(i.GenericBId))
            .ToListAsync(ct);

        var seen = new HashSet<int>();
        foreach (var i in rows)
        {
            var aInCart = cartGenerics.Where(c => c.Id == i.GenericAId).ToList();
            var bInCart = cartGenerics.Where(c => c.Id == i.GenericBId).ToList();
            string? inCart = null, withWhat = null;
            // A pair with both generics in the cart takes priority. A row pairing a generic with
            // itself is never a cart pair, but it can still match through the patient's recent use
            // in the branches below.
            if (aInCart.Count > 0 && bInCart.Count > 0 && i.GenericAId != i.GenericBId)
            {
                // When several cart products share a generic, the first product's name is shown.
                inCart = aInCart[0].Name; withWhat = bInCart[0].Name;
            }
            else if (aInCart.Count > 0 && recent.Any(r => r.Id == i.GenericBId))
            {
                inCart = aInCart[0].Name; withWhat = recent.First(r => r.Id == i.GenericBId).Name + " (taken recently)";
            }
            else if (bInCart.Count > 0 && recent.Any(r => r.Id == i.GenericAId))
            {
                inCart = bInCart[0].Name; withWhat = recent.First(r => r.Id == i.GenericAId).Name + " (taken recently)";
            }
            // Rows that match no branch produce no alert.
            if (inCart is null || !seen.Add(i.Id)) continue;

            // Only the Contraindicated severity can block, and only with BlockContraindicated on.
            // Every other severity warns.
            var sev = i.Severity == InteractionSeverity.Contraindicated && s.BlockContraindicated ? Block : Warn;
            alerts.Add(new PharmacyAlertDto(sev, "Interaction", null,
                $"{i.Severity} interaction: {inCart} + {withWhat} - {i.Description}"));
        }
        return alerts;
    }

    /// <summary>Allergy list split into tokens compared without case. Commas, semicolons, slashes, pipes, newlines.</summary>
    internal static List<string> SplitAllergies(string? text) =>
        string.IsNullOrWhiteSpace(text) ? [] :
        text.Split([',', ';', '/', '\n', '\r', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length >= 3 && !w.Equals("none", StringComparison.OrdinalIgnoreCase)
                                      && !w.Equals("nil", StringComparison.OrdinalIgnoreCase)
                                      && !w.Equals("nkda", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Checkout's hook: evaluate and throw if anything blocks, so no posting path can skip the rules.</summary>
    public static async Task EnforceAsync(RetailPosDbContext db, ISystemSettingsService settings,
        IReadOnlyList<SalesInvoiceLineInputDto> lines, PharmacySaleInfoDto? info, CancellationToken ct = default)
    {
        var serialIssues = await PharmacyTrackTrace.CheckSaleSerialsAsync(db, lines.Select(l => l.ProductId), info?.Packs, ct);
        // Serial issues throw before anything else, whatever the settings or business type.
        if (serialIssues.Count > 0) throw new InvalidOperationException(string.Join(" ", serialIssues));

        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        // The rest is skipped when no product in the sale is scheduled, has an MRP or tracks
        // batches. Such a sale is not evaluated at all, interaction checks included.
        if (!await db.Products.AsNoTracking()
                .AnyAsync(p => productIds.Contains(p.Id) &&
                               (p.DrugSchedule != DrugSchedule.None || p.MaxRetailPrice != null || p.TracksBatches), ct))
            return;

        var s = await LoadSettingsAsync(settings, ct);
        // Each input line maps to one check line, keeping its unit and price for the MRP test.
        var alerts = await EvaluateAsync(db, s, lines.Select(l =>
            new PharmacyCheckLineDto(l.ProductId, l.ProductBatchId, l.Qty, l.UnitId, l.UnitPrice)).ToList(), info, ct);
        // The stored business type decides whether the medical rules are enforced.
        var medical = MedicalFieldRules.Show(await settings.GetValueAsync("Business.Type", ct), BusinessEdition.Locked);
        // Outside a medical setup, only expired and near-expiry blocks stop the sale, and Rx,
        // pharmacist, MRP and interaction blocks are ignored. Warn alerts never stop a sale, and a
        // repeated message appears once.
        var blocked = alerts
            .Where(a => a.Severity == Block &&
                (medical || IsGeneralBatchRule(a.Kind)))
            .Select(a => a.Message).Distinct().ToList();
        if (blocked.Count > 0)
            throw new InvalidOperationException(string.Join(" ", blocked));
    }

    /// <summary>Batch-life blocks apply even when the business is not set up as a medical one.</summary>
    internal static bool IsGeneralBatchRule(string kind) => kind is "Expired" or "NearExpiry";

    /// <summary>FEFO batch splitting, so a line left without a batch is sold across the batches that will actually be drawn down.</summary>
    public static async Task<IReadOnlyList<SalesInvoiceLineInputDto>> AllocateBatchesAsync(
        RetailPosDbContext db, IReadOnlyList<SalesInvoiceLineInputDto> lines, CancellationToken ct = default)
    {
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.TracksBatches && !p.IsService)
            .ToDictionaryAsync(p => p.Id, ct);
        // Only batch-tracked, non-service products are allocated. When there are none, the input
        // list is returned unchanged.
        if (products.Count == 0) return lines;

        var trackedIds = products.Keys.ToList();
        var today = DateTime.Today;
        // Candidate stock is every batch with stock on hand that has not expired. A batch with no
        // expiry date always qualifies, and one expiring today still counts.
        var stock = await db.ProductBatches.AsNoTracking()
            .Where(b => trackedIds.Contains(b.ProductId) && b.QuantityOnHandBaseUnit > 0 &&
                        (b.ExpiryDate == null || b.ExpiryDate >= today))
            .ToListAsync(ct);
        // A running balance per batch, in base units, shared by all lines, so two lines for the
        // same product draw on the same stock.
        var available = stock.ToDictionary(b => b.Id, b => b.QuantityOnHandBaseUnit);

        var unitIds = lines.Select(l => l.UnitId).Distinct().ToList();
        var units = await db.Units.AsNoTracking().Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        var output = new List<SalesInvoiceLineInputDto>();
        foreach (var line in lines)
        {
            // Lines for untracked products, or with a quantity of zero or less, pass through
            // unchanged.
            if (!products.TryGetValue(line.ProductId, out var product) || line.Qty <= 0) { output.Add(line); continue; }

            decimal rate = Rate(units.GetValueOrDefault(line.UnitId), product);
            // Example: 2 boxes at a conversion rate of 10 want 20 base units.
            decimal wanted = line.Qty * rate;                       // in base units

            // The line's own batch, if any, sorts first. The rest follow by earliest expiry, with
            // undated batches last and batch id breaking ties.
            var batches = stock.Where(b => b.ProductId == line.ProductId)
                .OrderBy(b => b.Id != line.ProductBatchId ? 1 : 0)   // chosen batch first
                .ThenBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.Id).ToList();

            // The chosen batch already covers the line: keep the line as it is.
            if (line.ProductBatchId is { } chosen && available.GetValueOrDefault(chosen) >= wanted)
            {
                // The balance is reduced so later lines see what remains. A chosen batch that is
                // expired or out of stock has no balance, so its line falls through to splitting.
                available[chosen] -= wanted;
                output.Add(line);
                continue;
            }

            // With no candidate batches the line is kept as entered, including its own batch
            // choice.
            if (batches.Count == 0) { output.Add(line); continue; }  // no batch stock

            var parts = new List<(int batchId, decimal qtyBase)>();
            foreach (var b in batches)
            {
                if (wanted <= 0) break;
                // Each batch gives what it still holds, in the order above. Example: with 20
                // wanted and batches holding 12 and 15, the parts are 12 and 8.
                decimal take = Math.Min(available[b.Id], wanted);
                if (take <= 0) continue;
                parts.Add((b.Id, take));
                available[b.Id] -= take;
                wanted -= take;
            }
            // If earlier lines drained every batch, the line stays unchanged. Any shortfall after
            // all batches is added to the first part: 25 wanted against 12 and 10 gives 15 and 10.
            if (parts.Count == 0) { output.Add(line); continue; }

            // Any leftover (not enough batch stock) rides on the first batch.
            if (wanted > 0) parts[0] = (parts[0].batchId, parts[0].qtyBase + wanted);

            // Each part becomes a copy of the line with its batch and its quantity converted back
            // to the line's unit, rounded to four decimals, so 8 base units at rate 10 give 0.8.
            // Price and the other fields are copied as they are.
            foreach (var (batchId, qtyBase) in parts)
                output.Add(line with { ProductBatchId = batchId, Qty = Math.Round(qtyBase / rate, 4, MidpointRounding.AwayFromZero) });
        }
        // The output can be longer than the input, and it keeps the input's line order.
        return output;
    }

    #endregion

    #region Detail capture

    /// <summary>Writes the pharmacy detail for a sale and handles the dispensing-side fields. Call once the invoice carries its final status.</summary>
    public static async Task SaveDetailAsync(RetailPosDbContext db, int salesInvoiceId, PharmacySaleInfoDto? info,
        bool completed, CancellationToken ct = default)
    {
        // Without pharmacy info nothing is written, not even Track & Trace packs.
        if (info is null) return;

        // Empty means no patient, doctor, prescription, insurer or external reference was entered.
        // Packs are still recorded for such a sale.
        bool empty = info.PatientId is null && string.IsNullOrWhiteSpace(info.PatientName)
                  && info.DoctorId is null && string.IsNullOrWhiteSpace(info.DoctorName)
                  && info.PrescriptionId is null && info.InsurerCustomerId is null
                  && string.IsNullOrWhiteSpace(info.ExternalRxRef);

        // Track & Trace records the scanned packs once the sale is completed.
        if (completed && info.Packs is { Count: > 0 })
            await PharmacyTrackTrace.RecordSaleAsync(db, salesInvoiceId, info.Packs, ct);

        // An empty capture leaves any existing detail row for this invoice untouched.
        if (empty) return;

        // Patient / doctor: prefer the entered values, but fill the name/ID/phone from the clinic record,
        // so the snapshot still carries identity. If a prescription was loaded, take from it what is still missing.
        string? patientName  = Clip(info.PatientName, 150);
        // Clip trims, cuts to the column length and turns blank input into null. A blank field
        // therefore counts as not entered, and the ??= fills below can supply it.
        string? patientIdNo  = Clip(info.PatientIdNo, 30);
        string? patientPhone = Clip(info.PatientPhone, 30);
        if (info.PatientId is { } pid)
        {
            // Entered values win and the clinic record only fills gaps. An id with no matching
            // record leaves the entered values as they are.
            var p = await db.ClinicPatients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == pid, ct);
            if (p is not null)
            {
                patientName  ??= Clip(p.Name, 150);
                patientIdNo  ??= Clip(p.NationalId, 30);
                patientPhone ??= Clip(p.Phone, 30);
            }
        }
        string? doctorName    = Clip(info.DoctorName, 150);
        string? doctorLicense = Clip(info.DoctorLicenseNo, 50);
        if (info.DoctorId is { } did)
        {
            var d = await db.ClinicDoctors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == did, ct);
            if (d is not null) { doctorName ??= Clip(d.Name, 150); doctorLicense ??= Clip(d.RegistrationNo, 50); }
        }
        // The prescription is read only when a patient or doctor name is still missing. It then
        // fills every field that is still empty, not just the names.
        if (info.PrescriptionId is { } rxId && (patientName is null || doctorName is null))
        {
            var rx = await db.Prescriptions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == rxId, ct);
            if (rx is not null)
            {
                patientName   ??= Clip(rx.PatientName, 150);
                patientIdNo   ??= Clip(rx.PatientCnic, 30);
                patientPhone  ??= Clip(rx.PatientPhone, 30);
                doctorName    ??= Clip(rx.DoctorName, 150);
                doctorLicense ??= Clip(rx.DoctorLicenseNumber, 50);
            }
        }

        // One detail row per invoice. An existing row is updated in place, so a second call
        // overwrites the earlier capture.
        var detail = await db.PharmacySaleDetails.FirstOrDefaultAsync(x => x.SalesInvoiceId == salesInvoiceId, ct);
        if (detail is null)
        {
            detail = new PharmacySaleDetail { SalesInvoiceId = salesInvoiceId };
            db.PharmacySaleDetails.Add(detail);
        }

        // Ids are copied as entered, even when no matching clinic record was found.
        detail.PatientId             = info.PatientId;
        detail.PatientName           = patientName;
        detail.PatientIdNo            = patientIdNo;
        detail.PatientPhone           = patientPhone;
        detail.DoctorId              = info.DoctorId;
        detail.DoctorName            = doctorName;
        detail.DoctorLicenseNo       = doctorLicense;
        detail.PrescriptionId        = info.PrescriptionId;
        detail.ExternalRxRef         = Clip(info.ExternalRxRef, 60);
        detail.InsurerCustomerId     = info.InsurerCustomerId;
        detail.MemberNo              = Clip(info.MemberNo, 60);
        detail.ApprovalNo            = Clip(info.ApprovalNo, 60);
        // Negative co-pay and claim amounts are stored as zero.
        detail.CoPayAmount           = Math.Max(0, info.CoPayAmount);
        detail.ClaimAmount           = Math.Max(0, info.ClaimAmount);
        // An insured sale is set to Submitted only while the claim status is still at its default,
        // so a later call does not reset a status that has moved on.
        if (info.InsurerCustomerId is not null && detail.ClaimStatus == default)
            detail.ClaimStatus = InsuranceClaimStatus.Submitted;

        if (completed)
        {
            // Refills are counted only for a completed sale whose prescription is Filled and has
            // refills left. This read is tracked, so the change is saved below.
            if (info.PrescriptionId is { } refillRxId)
            {
                var rx = await db.Prescriptions.FirstOrDefaultAsync(x => x.Id == refillRxId, ct);
                if (rx is not null && rx.Status == PrescriptionStatus.Filled && rx.RefillsAllowed > rx.RefillsUsed)
                {
                    rx.RefillsUsed++;
                    // A next due date is set only while refills remain and an interval above zero
                    // is given. With 3 allowed and a 30-day interval, going from 1 to 2 used sets
                    // today plus 30; reaching 3 of 3 clears it.
                    rx.NextRefillDue = rx.RefillsUsed < rx.RefillsAllowed && rx.RefillIntervalDays is > 0
                        ? DateTime.Today.AddDays(rx.RefillIntervalDays.Value) : null;
                }
            }

        }
        // One save commits the detail row and any refill change together.
        await db.SaveChangesAsync(ct);
    }

    #endregion

    #region Parsing helpers

    /// <summary>
    /// The text must match a level exactly, including case, or the fallback is used.
    /// </summary>
    internal static string ParseRule(string? v, string fallback) => v is Off or Warn or Require ? v! : fallback;
    /// <summary>
    /// Non-numeric or negative text falls back, so 0 is the smallest value read as stored.
    /// </summary>
    internal static int    ParseInt(string? v, int fallback)     => int.TryParse(v, out var n) && n >= 0 ? n : fallback;
    internal static bool   ParseBool(string? v, bool fallback)   => bool.TryParse(v, out var b) ? b : fallback;

    /// <summary>
    /// Unlike ParseRule, an invalid level throws instead of falling back, so SaveSettingsAsync
    /// refuses it.
    /// </summary>
    internal static string ValidRule(string? v) => v is Off or Warn or Require
        ? v! : throw new InvalidOperationException($"'{v}' is not a rule (Off, Warn or Require).");

    /// <summary>
    /// Example: "  abcdef " with max 4 gives "abcd", and a whitespace-only value gives null.
    /// </summary>
    internal static string? Clip(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : (v.Trim().Length <= max ? v.Trim() : v.Trim()[..max]);

    #endregion
}
