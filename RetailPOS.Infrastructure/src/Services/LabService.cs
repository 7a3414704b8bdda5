/*
 * Runs a clinic laboratory on one shared database context: it keeps the test and panel catalogue,
 * and stores each catalogue entry together with a billing service item saved through
 * IClinicService. Lab orders move through statuses: CollectSampleAsync, then SaveResultsAsync,
 * then VerifyOrderAsync, with ReopenOrderAsync stepping a verified report back. Every read returns
 * the same detail shape built by DetailAsync. Result flags come from the static helpers AgeYears,
 * PickRange, FlagFor and RangeTextFor, which judge each value against the range fitting the
 * patient's gender and fractional age. Verification then calls PostConsumablesAsync, which writes
 * a stock adjustment, stock movements and a journal in one transaction. Verified reports are
 * rendered by LabReportRenderer and sent as a PDF over WhatsApp or as a text notice over SMS.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Clinic laboratory module: the test catalogue with its reference ranges, panels (bundles of tests),
/// lab orders with their sample barcodes, results entry with flags, verification and the printed or sent report.
///
/// Every test and every panel is billed through a clinic service item in the "Laboratory" department.
///
/// A test may name a consumable product and a quantity; when the report is verified those quantities are
/// taken out of stock in the main (or first active) warehouse. If that fails the report stays verified and
/// the failure is noted on the order.
/// </summary>
public class LabService : ILabService
{
    /// <summary>
    /// The one context every method reads and writes. VerifyOrderAsync clears its change tracker
    /// after a failed consumables post, so no entity tracked before that point stays tracked after
    /// it.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Owns the billing rows. When a test or panel is created, the id returned by SaveServiceAsync
    /// is stored on it. Updates pass that stored id back so the same service item is rewritten.
    /// </summary>
    private readonly IClinicService _clinic;
    /// <summary>
    /// Used only by PostConsumablesAsync, to record one negative stock movement for each consumable
    /// product.
    /// </summary>
    private readonly IStockService _stock;
    /// <summary>
    /// Carries the rendered PDF report in SendReportAsync.
    /// </summary>
    private readonly IWhatsAppService _whatsApp;
    /// <summary>
    /// Carries only a short "report is ready" text in SendReportAsync, with no attachment.
    /// </summary>
    private readonly ISmsService _sms;

    public LabService(RetailPosDbContext db, IClinicService clinic, IStockService stock,
        IWhatsAppService whatsApp, ISmsService sms)
    {
        _db = db;
        _clinic = clinic;
        _stock = stock;
        _whatsApp = whatsApp;
        _sms = sms;
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null and trims everything else, so optional text
    /// columns hold null rather than "" or padding. For example "  CBC " becomes "CBC" and "   "
    /// becomes null.
    /// </summary>
    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The patient's age IN YEARS with its fraction - ClinicService works in whole years, the ranges
    /// need the fraction (a child's range is usually in months).</summary>
    public static decimal? AgeYears(ClinicPatient patient, DateTime today)
    {
        if (patient.DateOfBirth is { } dob)
        {
            // Divides the day count by 365.25 to average out leap years. For example, 182 days
            // gives about 0.498 years, which falls in a "from 0 to 1 year" range. Math.Max turns a
            // birth date in the future into 0 instead of a negative age.
            return Math.Max(0m, (decimal)((today.Date - dob.Date).TotalDays / 365.25));
        }
        // With no birth date the whole-year age from ClinicService.AgeOf is used. If that is null
        // too, the age stays unknown, and PickRange then accepts only ranges that start at 0 and
        // have no upper age.
        return ClinicService.AgeOf(patient, today) is { } years ? years : null;
    }

    /// <summary>The first range that fits. Ranges of the right gender are looked at first, the "both"
    /// ranges after them, so a female-specific value always beats a generic one.</summary>
    public static LabTestRange? PickRange(IEnumerable<LabTestRange> ranges, PatientGender gender,
        decimal? ageYears) =>
        ranges
            .Where(r => (r.Gender == PatientGender.Unknown || r.Gender == gender) &&
                        (ageYears is { } y
                            ? y >= r.AgeFromYears && (r.AgeToYears is { } to ? y < to : true)
                            : r.AgeFromYears <= 0m && r.AgeToYears == null))
            .OrderByDescending(r => r.Gender == gender && gender != PatientGender.Unknown) // exact gender first, "both" after
            .ThenBy(r => (r.AgeToYears ?? 1000m) - r.AgeFromYears) // the tighter range wins
            .FirstOrDefault();

    /// <summary>Normal, one of the two outside-normal bands, or one of the two critical alerts. Critical
    /// values are checked first - they are the point of the flag.</summary>
    public static LabFlag FlagFor(LabTest test, LabTestRange? range, decimal? value, string? text)
    {
        // With no matching range nothing can be judged, so the flag is None, not Normal.
        if (range == null) return LabFlag.None;
        // Text tests are judged by their wording only; any numeric bounds on the range are
        // ignored.
        if (test.ResultType == LabResultType.Text)
        {
            // If either the normal wording or the entered text is blank, there is nothing to
            // compare, so the flag is None.
            if (string.IsNullOrWhiteSpace(range.NormalText) || string.IsNullOrWhiteSpace(text))
                return LabFlag.None;
            // The comparison is trimmed and case-insensitive: "negative" against a normal text of
            // "Negative " gives Normal, and any other wording gives Abnormal.
            return string.Equals(text.Trim(), range.NormalText.Trim(), StringComparison.OrdinalIgnoreCase)
                ? LabFlag.Normal
                : LabFlag.Abnormal;
        }
        // A non-text test with no numeric value gets no flag.
        if (value is not { } v) return LabFlag.None;
        // The critical bounds are checked before the normal ones. With LowNormal 4 and CriticalLow
        // 2, a value of 1.5 gives CriticalLow, not Low. All comparisons are strict, so a value
        // equal to a bound counts as inside it.
        if (range.CriticalLow is { } cl && v < cl) return LabFlag.CriticalLow;
        if (range.CriticalHigh is { } ch && v > ch) return LabFlag.CriticalHigh;
        if (range.LowNormal is { } low && v < low) return LabFlag.Low;
        if (range.HighNormal is { } high && v > high) return LabFlag.High;
        // If the range has no normal bounds (for example only critical bounds), a value between
        // the critical limits gets None, because there is no normal band to call it Normal
        // against.
        return range.LowNormal != null || range.HighNormal != null ? LabFlag.Normal : LabFlag.None;
    }

    /// <summary>The range as one readable line.</summary>
    public static string RangeTextFor(LabTest test, LabTestRange? range)
    {
        // No range gives an empty string, which SaveResultsAsync stores as null through Opt.
        if (range == null) return string.Empty;
        // Text tests show the expected normal wording itself as their range.
        if (test.ResultType == LabResultType.Text) return range.NormalText ?? string.Empty;
        // Invariant culture with up to four optional decimals drops trailing zeros: 4.50 prints as
        // "4.5" and 10.0000 as "10", whatever the machine's culture.
        string F(decimal d) => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        // Both bounds give "low - high", for example "4.5 - 11". A single bound gives ">= 4.5" or
        // "<= 11". With neither bound the normal text is used, then an empty string. Critical
        // bounds never appear in this line.
        return range.LowNormal is { } low && range.HighNormal is { } high
            ? F(low) + " - " + F(high)
            : range.LowNormal is { } l ? ">= " + F(l)
            : range.HighNormal is { } h ? "<= " + F(h)
            : range.NormalText ?? string.Empty;
    }

    /// <summary>
    /// The price and the consumable's name come in as arguments because they live on related rows
    /// loaded by the caller. Ranges are listed by gender enum value, then by starting age.
    /// ResultType and Gender are sent as enum names, which SaveTestAsync parses back.
    /// </summary>
    private static LabTestDto ToDto(LabTest t, decimal price, string? consumableName) => new(
        t.Id, t.Code, t.Name, t.NameArabic, t.NameUrdu, t.Department, t.SampleType, t.Unit,
        t.ResultType.ToString(), t.DecimalPlaces, t.TurnaroundHours, t.ClinicServiceItemId, price,
        t.ConsumableProductId, consumableName, t.ConsumableQty, t.IsActive,
        t.Ranges.OrderBy(r => r.Gender).ThenBy(r => r.AgeFromYears)
            .Select(r => new LabRangeDto(r.Gender.ToString(), r.AgeFromYears, r.AgeToYears, r.LowNormal,
                r.HighNormal, r.CriticalLow, r.CriticalHigh, r.NormalText, r.Note))
            .ToList());

    public async Task<IReadOnlyList<LabTestDto>> GetTestsAsync(bool includeInactive = false,
        CancellationToken ct = default)
    {
        // Loads the filtered tests with their ranges, the service item's product and the
        // consumable product in one query. Sorting happens afterwards, in memory.
        var rows = await _db.LabTests.AsNoTracking()
            .Include(t => t.Ranges).Include(t => t.ServiceItem).ThenInclude(s => s!.Product)
            .Include(t => t.ConsumableProduct)
            .Where(t => includeInactive || t.IsActive).ToListAsync(ct);
        // A test's price is the sale price of its service item's product, or 0 when that link is
        // missing.
        return rows.OrderBy(t => t.Department).ThenBy(t => t.SortOrder).ThenBy(t => t.Name)
            .Select(t => ToDto(t, t.ServiceItem?.Product?.SalePrice ?? 0m,
                t.ConsumableProduct?.Name))
            .ToList();
    }

    /// <summary>
    /// Checks the input first, creates or updates the test and its service item, replaces all of
    /// its ranges, and writes everything with one SaveChanges at the end.
    /// </summary>
    public async Task<int> SaveTestAsync(UpsertLabTestDto dto, int userId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the test name.");
        if (string.IsNullOrWhiteSpace(dto.Department))
            throw new InvalidOperationException("Enter the department.");
        if (dto.Price < 0m) throw new InvalidOperationException("The price cannot be negative.");
        // Results are stored rounded to four decimals in SaveResultsAsync, and this check keeps
        // the display precision within that 0 to 4 span.
        if (dto.DecimalPlaces is < 0 or > 4)
            throw new InvalidOperationException("Decimal places must be between 0 and 4.");
        // The result type must parse as a LabResultType name. A null or unknown name stops the
        // save.
        if (!Enum.TryParse<LabResultType>(dto.ResultType, out var resultType))
            throw new InvalidOperationException("Choose the result type.");
        if (dto.ConsumableQty < 0m)
            throw new InvalidOperationException("The consumable quantity cannot be negative.");
        // A null range list is treated as empty, so updating a test without ranges deletes all of
        // its existing ranges.
        var ranges = dto.Ranges ?? Array.Empty<LabRangeDto>();
        foreach (var r in ranges)
        {
            // Age bands run from AgeFromYears up to but not including AgeToYears, matching the y <
            // to test in PickRange, so the upper age must be strictly greater. A null upper age
            // means there is no limit.
            if (r.AgeToYears is { } to && to <= r.AgeFromYears)
                throw new InvalidOperationException("A range's upper age must be above its lower age.");
            if (r.LowNormal is { } lo && r.HighNormal is { } hi && lo > hi)
                throw new InvalidOperationException("A range's low value is above its high value.");
            // A critical bound may equal the matching normal bound. Each pair is checked only when
            // both of its values are given.
            if (r.CriticalLow is { } cl && r.LowNormal is { } lo2 && cl > lo2)
                throw new InvalidOperationException("The critical low must not be above the normal low.");
            if (r.CriticalHigh is { } ch && r.HighNormal is { } hi2 && ch < hi2)
                throw new InvalidOperationException("The critical high must not be below the normal high.");
        }

        LabTest test;
        // Id 0 means a new test; any other id must already exist.
        if (dto.Id == 0)
        {
            var code = Opt(dto.Code);
            if (code == null)
            {
                // The first free LT-nnnn code.
                var next = 1;
                // Tries LT-0001, LT-0002 and so on, one query each, until a code is unused.
                // IgnoreQueryFilters makes rows hidden by global query filters count as taken, so
                // their codes are not handed out again.
                do code = "LT-" + (next++).ToString("D4");
                while (await _db.LabTests.IgnoreQueryFilters().AnyAsync(t => t.Code == code, ct));
            }
            else if (await _db.LabTests.IgnoreQueryFilters().AnyAsync(t => t.Code == code, ct))
                throw new InvalidOperationException($"Test code {code} is already used.");

            // The clinic service row the lab order bills through.
            var serviceItemId = await _clinic.SaveServiceAsync(
                new UpsertClinicServiceDto(0, null, dto.Name.Trim(),
                    "Laboratory", dto.Price, dto.TaxRateId, false, dto.IsActive, null), userId, ct);
            // The new test is linked to its new service item. Its other fields are filled in after
            // the if/else, in the part shared with the update path.
            test = new LabTest { Code = code, ClinicServiceItemId = serviceItemId };
            _db.LabTests.Add(test);
        }
        else
        {
            // Ranges are loaded with the test so they can be removed below.
            test = await _db.LabTests.Include(t => t.Ranges)
                       .FirstOrDefaultAsync(t => t.Id == dto.Id, ct)
                   ?? throw new InvalidOperationException("Test not found.");
            // A blank code on update keeps the current code. A changed code is checked against
            // every other test, including rows hidden by query filters.
            if (Opt(dto.Code) is { } code && code != test.Code)
            {
                if (await _db.LabTests.IgnoreQueryFilters().AnyAsync(t => t.Code == code && t.Id != test.Id, ct))
                    throw new InvalidOperationException($"Test code {code} is already used.");
                test.Code = code;
            }
            // Keep the bundled service item's own name and price in step with the test.
            await _clinic.SaveServiceAsync(
                new UpsertClinicServiceDto(test.ClinicServiceItemId, null, dto.Name.Trim(),
                    "Laboratory", dto.Price,
                    dto.TaxRateId ?? await CurrentTaxRateAsync(test.ClinicServiceItemId, ct),
                    false, dto.IsActive, null), userId, ct);

            // Ranges are replaced wholesale rather than matched one by one. They are removed from
            // the context and cleared from the collection, then rebuilt from the input below.
            _db.LabTestRanges.RemoveRange(test.Ranges);
            test.Ranges.Clear();
        }

        test.Name = dto.Name.Trim();
        test.NameArabic = Opt(dto.NameArabic);
        test.NameUrdu = Opt(dto.NameUrdu);
        test.Department = dto.Department.Trim();
        test.SampleType = Opt(dto.SampleType);
        test.Unit = Opt(dto.Unit);
        test.ResultType = resultType;
        test.DecimalPlaces = dto.DecimalPlaces;
        // A negative turnaround is stored as 0 hours.
        test.TurnaroundHours = Math.Max(0, dto.TurnaroundHours);
        test.ConsumableProductId = dto.ConsumableProductId;
        // The quantity is zeroed when no consumable product is chosen. PostConsumablesAsync's
        // filter therefore skips such a test even if a quantity was typed in.
        test.ConsumableQty = dto.ConsumableProductId is not null ? dto.ConsumableQty : 0m;
        test.IsActive = dto.IsActive;
        foreach (var r in ranges)
        {
            // Gender text that does not parse becomes Unknown, which PickRange treats as a range
            // for both genders.
            test.Ranges.Add(new LabTestRange
            {
                Gender = Enum.TryParse<PatientGender>(r.Gender, out var g) ? g : PatientGender.Unknown,
                AgeFromYears = r.AgeFromYears,
                AgeToYears = r.AgeToYears,
                LowNormal = r.LowNormal,
                HighNormal = r.HighNormal,
                CriticalLow = r.CriticalLow,
                CriticalHigh = r.CriticalHigh,
                NormalText = Opt(r.NormalText),
                Note = Opt(r.Note)
            });
        }
        // One save writes the test together with its removed and added ranges. For a new test it
        // also fills in test.Id, which is returned.
        await _db.SaveChangesAsync(ct);
        return test.Id;
    }

    /// <summary>The test's current bundle-service tax rate, for an update that does not restate it.</summary>
    private async Task<int?> CurrentTaxRateAsync(int serviceItemId, CancellationToken ct) =>
        await _db.ClinicServiceItems.AsNoTracking()
            .Where(s => s.Id == serviceItemId)
            .Select(s => s.Product.TaxRateId)
            .FirstOrDefaultAsync(ct);

    public async Task<IReadOnlyList<LabPanelDto>> GetPanelsAsync(bool includeInactive = false,
        CancellationToken ct = default)
    {
        // Panels are sorted by name in the database, with each member's test loaded so its name
        // can be shown.
        var rows = await _db.LabPanels.AsNoTracking()
            .Include(p => p.Tests).ThenInclude(t => t.Test)
            .Include(p => p.ServiceItem).ThenInclude(s => s!.Product)
            .Where(p => includeInactive || p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        // Member tests are listed by SortOrder, both as ids and as one comma-joined name string.
        // The price is the sale price of the panel's own service product, or 0 when that link is
        // missing.
        return rows.Select(p => new LabPanelDto(
                p.Id, p.Code, p.Name, p.NameArabic, p.ClinicServiceItemId, p.ServiceItem?.Product?.SalePrice ?? 0m,
                p.IsActive,
                p.Tests.OrderBy(t => t.SortOrder).Select(t => t.LabTestId).ToList(),
                string.Join(", ", p.Tests.OrderBy(t => t.SortOrder).Select(t => t.Test?.Name))))
            .ToList();
    }

    public async Task<int> SavePanelAsync(UpsertLabPanelDto dto, int userId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the panel name.");
        if (dto.Price < 0m) throw new InvalidOperationException("The price cannot be negative.");
        // Duplicate test ids are dropped. Distinct keeps the first occurrence, so the order chosen
        // by the user becomes SortOrder below.
        var testIds = (dto.TestIds ?? Array.Empty<int>()).Distinct().ToList();
        if (testIds.Count == 0)
            throw new InvalidOperationException("Choose at least one test for the panel.");
        // Compares counts: for ids {3, 7} where only test 3 exists, the count is 1, not 2, so the
        // save is refused. This count goes through the normal query filters, unlike the code
        // checks.
        if (await _db.LabTests.CountAsync(t => testIds.Contains(t.Id), ct) != testIds.Count)
            throw new InvalidOperationException("One of the tests no longer exists.");

        LabPanel panel;
        if (dto.Id == 0)
        {
            var code = Opt(dto.Code);
            if (code == null)
            {
                // The first free LP-nnn code.
                var next = 1;
                // Same search for a free code as for tests, but with three digits: LP-001, LP-002,
                // and so on.
                do code = "LP-" + (next++).ToString("D3");
                while (await _db.LabPanels.IgnoreQueryFilters().AnyAsync(p => p.Code == code, ct));
            }
            else if (await _db.LabPanels.IgnoreQueryFilters().AnyAsync(p => p.Code == code, ct))
                throw new InvalidOperationException($"Panel code {code} is already used.");
            // A panel is billed through its own service item, separate from the service items of
            // its member tests.
            var serviceItemId = await _clinic.SaveServiceAsync(
                new UpsertClinicServiceDto(0, null, dto.Name.Trim(),
                    "Laboratory", dto.Price, dto.TaxRateId, false, dto.IsActive, null), userId, ct);
            panel = new LabPanel { Code = code, ClinicServiceItemId = serviceItemId };
            _db.LabPanels.Add(panel);
        }
        else
        {
            // Members are loaded so they can be replaced below.
            panel = await _db.LabPanels.Include(p => p.Tests)
                        .FirstOrDefaultAsync(p => p.Id == dto.Id, ct)
                    ?? throw new InvalidOperationException("Panel not found.");
            // An update without a tax rate keeps the one already on the panel's service product,
            // through CurrentTaxRateAsync.
            await _clinic.SaveServiceAsync(
                new UpsertClinicServiceDto(panel.ClinicServiceItemId, null, dto.Name.Trim(),
                    "Laboratory", dto.Price,
                    dto.TaxRateId ?? await CurrentTaxRateAsync(panel.ClinicServiceItemId, ct),
                    false, dto.IsActive, null), userId, ct);
            // Membership is replaced wholesale, like test ranges in SaveTestAsync.
            _db.LabPanelTests.RemoveRange(panel.Tests);
            panel.Tests.Clear();
        }

        panel.Name = dto.Name.Trim();
        panel.NameArabic = Opt(dto.NameArabic);
        panel.IsActive = dto.IsActive;
        // Members get SortOrder 0, 1, 2, and so on, following the order of the de-duplicated id
        // list.
        var sort = 0;
        foreach (var id in testIds)
            panel.Tests.Add(new LabPanelTest { LabTestId = id, SortOrder = sort++ });
        // One save writes the panel and its new and removed members, and fills in panel.Id for a
        // new panel.
        await _db.SaveChangesAsync(ct);
        return panel.Id;
    }

    /// <summary>
    /// Returns up to 500 active non-service products by name: the list a test's consumable is
    /// picked from.
    /// </summary>
    public async Task<IReadOnlyList<LabOptionDto>> GetConsumableProductsAsync(CancellationToken ct = default) =>
        await _db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsService)
            .OrderBy(p => p.Name)
            .Select(p => new LabOptionDto(p.Id, p.Name))
            .Take(500)
            .ToListAsync(ct);

    private static string GenderText(PatientGender g) => g.ToString();

    /// <summary>
    /// Builds the single read model returned by every order method, or null for an unknown id.
    /// </summary>
    private async Task<LabOrderDetailDto?> DetailAsync(int id, CancellationToken ct)
    {
        var o = await _db.LabOrders.AsNoTracking()
            .Include(x => x.Patient)
            .Include(x => x.Visit)
            .Include(x => x.ReferrerDoctor)
            .Include(x => x.Items).ThenInclude(i => i.Test)
            .Include(x => x.Items).ThenInclude(i => i.Panel)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o == null) return null;
        // The verifier's name is read with query filters ignored, so the name still shows for a
        // user those filters would hide.
        var verifiedBy = o.VerifiedByUserId is { } uid
            ? await _db.Users.AsNoTracking().IgnoreQueryFilters().Where(u => u.Id == uid)
                .Select(u => u.FullName).FirstOrDefaultAsync(ct)
            : null;
        // Items are grouped by test department, then by their sort order. The unit is the one
        // saved when the result was entered, or the test's current unit before that. The panel
        // name shows which panel brought the test into the order.
        var items = o.Items.OrderBy(i => i.Test.Department).ThenBy(i => i.SortOrder)
            .Select(i => new LabOrderItemDto(
                i.Id, i.LabTestId, i.Test.Name, i.Test.NameArabic, i.Test.NameUrdu, i.Test.Department,
                i.Test.SampleType, i.Test.ResultType.ToString(), i.Test.DecimalPlaces,
                i.UnitSnapshot ?? i.Test.Unit, i.ResultValue, i.ResultText, i.Flag.ToString(),
                i.RangeText, i.Remarks, i.SortOrder, i.Panel?.Name))
            .ToList();
        // The age shown is AgeOf at today's date, not at the order date. A typed referrer name
        // takes precedence over the linked referring doctor.
        return new LabOrderDetailDto(
            o.Id, o.OrderNo, o.SampleBarcode, o.OrderDate, o.Status.ToString(),
            o.PatientId, o.Patient.Name, o.Patient.Mrn,
            ClinicService.AgeOf(o.Patient, DateTime.Today), GenderText(o.Patient.Gender), o.Patient.Phone,
            o.ReferrerName ?? o.ReferrerDoctor?.Name, o.Visit?.VisitNo,
            o.SampleCollectedAt, verifiedBy, o.VerifiedAt, o.ReportSentAt, o.Notes, items);
    }

    public async Task<IReadOnlyList<LabOrderListItemDto>> GetOrdersAsync(DateTime fromDate, DateTime toDate,
        string? status = null, string? search = null, CancellationToken ct = default)
    {
        // Whole calendar days, inclusive: a range from the 1st to the 3rd becomes from 00:00 on
        // the 1st up to, but not including, 00:00 on the 4th.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        var q = _db.LabOrders.AsNoTracking()
            .Include(o => o.Patient)
            .Include(o => o.Visit)
            .Include(o => o.ReferrerDoctor)
            .Include(o => o.Items)
            .Where(o => o.OrderDate >= from && o.OrderDate < to);
        // A null or unparseable status applies no status filter.
        if (Enum.TryParse<LabOrderStatus>(status, out var st))
            q = q.Where(o => o.Status == st);
        // The search text is matched as a substring of the order number, barcode, patient name,
        // MRN or phone.
        if (Opt(search) is { } s)
            q = q.Where(o => o.OrderNo.Contains(s) || o.SampleBarcode.Contains(s)
                             || o.Patient.Name.Contains(s) || o.Patient.Mrn.Contains(s)
                             || (o.Patient.Phone != null && o.Patient.Phone.Contains(s)));
        // Newest orders first, capped at 500 rows.
        var rows = await q.OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Id)
            .Take(500).ToListAsync(ct);
        // Shows the number of items next to the number with a result entered, for example 2 of 3.
        return rows.Select(o => new LabOrderListItemDto(
                o.Id, o.OrderNo, o.OrderDate, o.PatientId, o.Patient.Name, o.Patient.Mrn,
                o.ReferrerName ?? o.ReferrerDoctor?.Name, o.Status.ToString(), o.Items.Count,
                o.Items.Count(i => i.ResultEnteredAt != null), o.SampleBarcode, o.Visit?.VisitNo))
            .ToList();
    }

    public Task<LabOrderDetailDto?> GetOrderAsync(int id, CancellationToken ct = default) =>
        DetailAsync(id, ct);

    public async Task<LabOrderDetailDto?> FindOrderAsync(string? barcodeOrOrderNo,
        CancellationToken ct = default)
    {
        // A blank key returns null without querying.
        if (Opt(barcodeOrOrderNo) is not { } key) return null;
        // Matches the sample barcode or the order number exactly; if several orders match, the
        // first one the database returns is used.
        var id = await _db.LabOrders.AsNoTracking()
            .Where(o => o.SampleBarcode == key || o.OrderNo == key)
            .Select(o => (int?)o.Id).FirstOrDefaultAsync(ct);
        return id is { } found ? await DetailAsync(found, ct) : null;
    }

    /// <summary>
    /// Tracked load of everything the status changes need, including each test's ranges for
    /// flagging. Throws when the order does not exist.
    /// </summary>
    private async Task<LabOrder> LoadForChangeAsync(int orderId, CancellationToken ct) =>
        await _db.LabOrders
            .Include(o => o.Patient)
            .Include(o => o.Items).ThenInclude(i => i.Test).ThenInclude(t => t.Ranges)
            .FirstOrDefaultAsync(o => o.Id == orderId, ct)
        ?? throw new InvalidOperationException("Lab order not found.");

    public async Task<LabOrderDetailDto> CollectSampleAsync(int orderId, int userId,
        CancellationToken ct = default)
    {
        var order = await LoadForChangeAsync(orderId, ct);
        // Cancelled orders are refused before the collected check, so they get their own message.
        if (order.Status == LabOrderStatus.Cancelled)
            throw new InvalidOperationException($"Order {order.OrderNo} is cancelled.");
        // Only an order still in Ordered can be collected; every later status counts as already
        // collected.
        if (order.Status != LabOrderStatus.Ordered)
            throw new InvalidOperationException($"The sample of {order.OrderNo} was already collected.");
        order.Status = LabOrderStatus.SampleCollected;
        // Local time, the same clock the other lab timestamps use.
        order.SampleCollectedAt = DateTime.Now;
        order.SampleCollectedByUserId = userId;
        await _db.SaveChangesAsync(ct);
        return (await DetailAsync(orderId, ct))!;
    }

    public async Task<LabOrderDetailDto> SaveResultsAsync(int orderId, int userId,
        IReadOnlyList<LabResultInputDto> results, CancellationToken ct = default)
    {
        var order = await LoadForChangeAsync(orderId, ct);
        if (order.Status == LabOrderStatus.Cancelled)
            throw new InvalidOperationException($"Order {order.OrderNo} is cancelled.");
        // A verified report is locked here. ReopenOrderAsync must first move it back to
        // ResultsEntered.
        if (order.Status == LabOrderStatus.Verified)
            throw new InvalidOperationException(
                $"The report {order.OrderNo} is verified - re-open it (with a reason) to change a result.");

        // One timestamp serves every item and the age calculation, so all results saved together
        // share the same entry time.
        var now = DateTime.Now;
        // The age is taken at entry time, so a child's range follows their age when the result was
        // entered.
        var ageYears = AgeYears(order.Patient, now);
        foreach (var input in results)
        {
            // Every item id must belong to this order. A foreign id throws before anything is
            // saved, because the only save comes after the loop.
            var item = order.Items.FirstOrDefault(i => i.Id == input.ItemId)
                       ?? throw new InvalidOperationException("A result belongs to another order.");
            var test = item.Test;
            // A value is kept only for Numeric tests and text only for Text tests. Input of the
            // wrong kind is dropped, so it counts as empty below.
            decimal? value = test.ResultType != LabResultType.Numeric ? null : input.ResultValue;
            var text = test.ResultType == LabResultType.Text ? Opt(input.ResultText) : null;
            // Empty input clears any earlier result and puts the item back to pending. The remarks
            // are still saved.
            if (value == null && text == null)
            {
                // Nothing entered for this test yet - leave it pending.
                item.ResultValue = null;
                item.ResultText = null;
                item.Flag = LabFlag.None;
                item.ResultEnteredAt = null;
                item.ResultEnteredByUserId = null;
                item.RangeText = null;
                item.UnitSnapshot = null;
                item.Remarks = Opt(input.Remarks);
                continue;
            }
            // The range is chosen for each item from the patient's gender and fractional age.
            var range = PickRange(test.Ranges, order.Patient.Gender, ageYears);
            // The value is rounded to four decimals before flagging, so the flag matches the
            // stored number.
            item.ResultValue = value == null ? null : Math.Round(value.Value, 4);
            item.ResultText = text;
            item.Flag = FlagFor(test, range, item.ResultValue, text);
            // The range text and the unit are copied onto the item, so later catalogue edits do
            // not change the figures of this report.
            item.RangeText = Opt(RangeTextFor(test, range));
            item.UnitSnapshot = test.Unit;
            item.Remarks = Opt(input.Remarks);
            item.ResultEnteredAt = now;
            item.ResultEnteredByUserId = userId;
        }

        // Entering a result on an order still in Ordered stamps sample collection at the same
        // moment.
        if (order.Status == LabOrderStatus.Ordered
            && order.Items.Any(i => i.ResultEnteredAt != null))
        {
            // A result can only exist after the sample reached the machine.
            order.SampleCollectedAt = now;
            order.SampleCollectedByUserId = userId;
        }
        // The status is recomputed from the items. If every item has a result, it becomes
        // ResultsEntered; if some do, or the sample was collected, SampleCollected; otherwise
        // Ordered. For example, 2 of 3 entered gives SampleCollected, and clearing a result moves
        // ResultsEntered back. An order with no items never reaches ResultsEntered.
        var allDone = order.Items.Count > 0 && order.Items.All(i => i.ResultEnteredAt != null);
        order.Status = allDone
            ? LabOrderStatus.ResultsEntered
            : order.Items.Any(i => i.ResultEnteredAt != null) || order.SampleCollectedAt != null
                ? LabOrderStatus.SampleCollected
                : LabOrderStatus.Ordered;
        await _db.SaveChangesAsync(ct);
        return (await DetailAsync(orderId, ct))!;
    }

    public async Task<LabOrderDetailDto> VerifyOrderAsync(int orderId, int userId,
        CancellationToken ct = default)
    {
        var order = await LoadForChangeAsync(orderId, ct);
        if (order.Status == LabOrderStatus.Verified)
            throw new InvalidOperationException($"The report {order.OrderNo} is already verified.");
        // Only ResultsEntered can be verified, and SaveResultsAsync sets that status only when
        // every item has a result.
        if (order.Status != LabOrderStatus.ResultsEntered)
            throw new InvalidOperationException(
                $"Every test of {order.OrderNo} needs a result before the report can be verified.");
        order.Status = LabOrderStatus.Verified;
        order.VerifiedByUserId = userId;
        order.VerifiedAt = DateTime.Now;
        // The verification is saved on its own first, so a failure in the consumables step cannot
        // undo it.
        await _db.SaveChangesAsync(ct);

        // The report stays verified even when its consumables cannot be issued; the reason is kept
        // in the order's notes instead.
        if (!order.ConsumablesPosted)
        {
            // The ConsumablesPosted flag means that verifying again after a re-open does not issue
            // the same stock a second time.
            try
            {
                await PostConsumablesAsync(order, userId, ct);
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops whatever the failed post left pending (adjustment,
                // journal), so the note save below does not try them again. The order is reloaded
                // fresh.
                _db.ChangeTracker.Clear();
                var stored = await _db.LabOrders.FirstAsync(o => o.Id == orderId, ct);
                // The note is appended after a " | " separator, so earlier notes are kept.
                stored.Notes = (stored.Notes == null ? "" : stored.Notes + " | ")
                               + "Lab consumables were not taken out of stock: " + ex.Message;
                await _db.SaveChangesAsync(ct);
            }
        }
        return (await DetailAsync(orderId, ct))!;
    }

    /// <summary>Takes the order's consumables out of stock as one approved stock adjustment, with its stock
    /// movements and a cost journal, all in one transaction, and marks the order as posted.</summary>
    private async Task PostConsumablesAsync(LabOrder order, int userId, CancellationToken ct)
    {
        // One line per consumable product, with quantities summed. Two tests using the same
        // product with 1 and 2 units give a single line of 3.
        var lines = order.Items
            .Where(i => i.Test.ConsumableProductId is not null && i.Test.ConsumableQty > 0m)
            .GroupBy(i => i.Test.ConsumableProductId!.Value)
            .Select(g => (ProductId: g.Key, Qty: g.Sum(i => i.Test.ConsumableQty)))
            .ToList();
        // With nothing to issue, the method returns without setting ConsumablesPosted, so each
        // later verification checks again.
        if (lines.Count == 0) return;
        // Picks the main warehouse if one is active; otherwise the active warehouse with the
        // lowest id.
        var warehouse = await _db.Warehouses.AsNoTracking().Where(w => w.IsActive)
            .OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.Id)
            .FirstOrDefaultAsync(ct);
        if (warehouse == null) return;                       // no warehouse configured - nothing to issue

        var now = DateTime.Now;
        // Runs before the transaction starts. Anything it throws reaches VerifyOrderAsync, which
        // writes the message into the order's notes.
        await _db.EnsurePeriodOpenAsync(now, ct);
        // The adjustment, the movements, the journal and the posted flag are all written inside
        // this one transaction.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Numbers run ADJ-yyMM-nnnnn, counting the existing adjustments with the same prefix:
            // with 41 already this month, the next is 00042.
            var prefix = "ADJ-" + now.ToString("yyMM") + "-";
            var count = await _db.StockAdjustments.IgnoreQueryFilters()
                .CountAsync(a => a.AdjustmentNo.StartsWith(prefix), ct);
            var adjustment = new StockAdjustment
            {
                AdjustmentNo = prefix + (count + 1).ToString("D5"),
                AdjustmentDate = now,
                WarehouseId = warehouse.Id,
                Type = StockAdjustmentType.Decrease,
                Reason = "Lab consumables - " + order.OrderNo,
                Reference = order.OrderNo,
                CostAffected = true,
                ApprovalStatus = ApprovalStatus.Approved,
                ApprovedByUserId = userId,
                ApprovedAt = now
            };

            var total = 0m;
            var movements = new List<(Product Product, decimal Qty)>();
            foreach (var (productId, qty) in lines)
            {
                // The cost is the product's cost price at posting time, used both on the
                // adjustment line and in the journal total.
                var product = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
                adjustment.Lines.Add(new StockAdjustmentLine
                {
                    ProductId = productId,
                    QuantityBaseUnit = qty,
                    UnitCost = product.CostPrice,
                    Reason = order.OrderNo
                });
                // Each line's cost is rounded to cents, half away from zero, before summing. For
                // example 2.5 units at 1.333 give 3.3325, which becomes 3.33.
                total += Math.Round(qty * product.CostPrice, 2, MidpointRounding.AwayFromZero);
                movements.Add((product, qty));
            }
            _db.StockAdjustments.Add(adjustment);
            // Saved first so that adjustment.Id exists for the movements' reference below.
            await _db.SaveChangesAsync(ct);

            foreach (var (product, qty) in movements)
            {
                // A negative quantity takes the stock out of the chosen warehouse. The movement
                // refers back to this adjustment.
                await _stock.RecordMovementAsync(product.Id, null, warehouse.Id, -qty, product.BaseUnitId,
                    product.CostPrice, StockReferenceType.Adjustment, adjustment.Id, now, ct);
            }

            // No journal is written when the total cost is 0, for example when every product has
            // no cost price.
            if (total > 0m)
            {
                // The same total is debited to the expense account and credited to the inventory
                // account, so the entry balances.
                var expense = await _db.GetSystemAccountAsync("5100", ct);
                var inventory = await _db.GetSystemAccountAsync("1200", ct);
                _db.JournalEntries.Add(new JournalEntry
                {
                    VoucherNo = "JV-" + adjustment.AdjustmentNo,
                    VoucherType = VoucherType.Journal,
                    EntryDate = now,
                    Description = "Lab consumables " + order.OrderNo,
                    ReferenceNo = order.OrderNo,
                    Lines = new List<JournalEntryLine>
                    {
                        new() { AccountId = expense.Id, DebitAmount = total, CreditAmount = 0m },
                        new() { AccountId = inventory.Id, DebitAmount = 0m, CreditAmount = total }
                    }
                });
            }

            (await _db.LabOrders.FirstAsync(o => o.Id == order.Id, ct)).ConsumablesPosted = true;
            // Writes the journal and the posted flag before the commit.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rolls back with CancellationToken.None so that a cancelled request does not stop the
            // rollback. The exception is thrown again so VerifyOrderAsync can note it.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task<LabOrderDetailDto> ReopenOrderAsync(int orderId, int userId, string reason,
        CancellationToken ct = default)
    {
        // A re-open without a reason is refused before anything is loaded.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter the reason for re-opening the report.");
        var order = await LoadForChangeAsync(orderId, ct);
        // Only Verified can be re-opened; the message names the current status.
        if (order.Status != LabOrderStatus.Verified)
            throw new InvalidOperationException(
                $"Only a verified report can be re-opened ({order.OrderNo} is {order.Status}).");
        // The audit entry keeps the old results and verification, and the reason for re-opening.
        var before = JsonSerializer.Serialize(new
        {
            Status = order.Status.ToString(), order.VerifiedByUserId, order.VerifiedAt,
            results = order.Items.Select(i => new { i.Test.Name, i.ResultValue, i.ResultText, Flag = i.Flag.ToString() })
        });
        // Going back to ResultsEntered lets SaveResultsAsync change results and VerifyOrderAsync
        // sign again. ConsumablesPosted is left as it is, so stock is not issued twice.
        order.Status = LabOrderStatus.ResultsEntered;
        order.VerifiedByUserId = null;
        order.VerifiedAt = null;
        // The audit row stores the old status, verification and results next to the reason. A user
        // id of 0 or less is stored as null. The timestamp is UTC, unlike the local times used
        // elsewhere in this code.
        _db.AuditLogEntries.Add(new AuditLogEntry
        {
            UserId = userId > 0 ? userId : null,
            Module = "Clinic Lab",
            Action = AuditAction.Void,
            RecordType = "LabOrderReopened",
            RecordId = order.Id,
            OldValuesJson = before,
            NewValuesJson = JsonSerializer.Serialize(new { reason = reason.Trim(), order.OrderNo }),
            Timestamp = DateTime.UtcNow
        });
        await _db.SaveChangesAsync(ct);
        return (await DetailAsync(orderId, ct))!;
    }

    public async Task<LabReportFileDto> RenderReportAsync(int orderId, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
    {
        // Renders from the same detail model the screens use, so the report shows the saved range
        // texts and flags.
        var detail = await DetailAsync(orderId, ct)
                     ?? throw new InvalidOperationException("Lab order not found.");
        // Cancelled orders cannot be rendered; any other status can, even before verification.
        if (detail.Status == LabOrderStatus.Cancelled.ToString())
            throw new InvalidOperationException($"Order {detail.OrderNo} is cancelled.");
        var data = new LabReportRenderer.Data(detail, shop, language, words);
        // Returns the PDF, named after the order number, together with page images from the same
        // data.
        return new LabReportFileDto(detail.OrderNo + ".pdf", LabReportRenderer.Pdf(data),
            LabReportRenderer.Images(data, 110));
    }

    public async Task<string?> SendReportAsync(int orderId, string channel, string phone, BillShopDto shop,
        string language, IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
    {
        var order = await _db.LabOrders.FirstOrDefaultAsync(o => o.Id == orderId, ct)
                    ?? throw new InvalidOperationException("Lab order not found.");
        // Only a verified report can be sent; any other status throws.
        if (order.Status != LabOrderStatus.Verified)
            throw new InvalidOperationException("Only a verified report can be sent.");
        // A missing phone number comes back as an error message instead of an exception.
        if (string.IsNullOrWhiteSpace(phone))
            return "No phone number on file for this patient.";
        // The English shop name is used, or the Arabic one when the English name is blank.
        var shopName = string.IsNullOrWhiteSpace(shop.NameEn) ? shop.NameAr : shop.NameEn;
        string? error;
        try
        {
            // Only "WhatsApp" (in any letter case) sends the PDF; every other channel value falls
            // through to SMS.
            if (string.Equals(channel, "WhatsApp", StringComparison.OrdinalIgnoreCase))
            {
                var file = await RenderReportAsync(orderId, shop, language, words, ct);
                error = await _whatsApp.SendDocumentAsync(phone.Trim(), file.Pdf, file.FileName,
                    shopName + " - " + order.OrderNo, ct);
            }
            else
            {
                error = await _sms.SendTextMessageAsync(phone.Trim(),
                    shopName + ": your lab report " + order.OrderNo + " is ready. Please collect it from the lab.",
                    ct);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from rendering or sending become the returned message, so callers get one
            // error path.
            error = ex.Message;
        }
        // A null error means success. Only then is ReportSentAt stamped, and null is returned.
        if (error == null)
        {
            order.ReportSentAt = DateTime.Now;
            await _db.SaveChangesAsync(ct);
        }
        return error;
    }

    public async Task<IReadOnlyList<LabWorkloadRowDto>> GetWorkloadAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
    {
        // Same whole-day window as GetOrdersAsync.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        // Loads only department and order status for each item in the window, leaving out
        // cancelled orders.
        var rows = await _db.LabOrderItems.AsNoTracking()
            .Where(i => i.Order.OrderDate >= from && i.Order.OrderDate < to
                                                  && i.Order.Status != LabOrderStatus.Cancelled)
            .Select(i => new { i.Test.Department, i.Order.Status })
            .ToListAsync(ct);
        // Counts items, not orders, for each department by their order's status. For example, one
        // ordered order with three Haematology tests adds 3 to Haematology's Ordered count.
        return rows.GroupBy(i => i.Department).OrderBy(g => g.Key)
            .Select(g => new LabWorkloadRowDto(
                g.Key,
                g.Count(i => i.Status == LabOrderStatus.Ordered),
                g.Count(i => i.Status == LabOrderStatus.SampleCollected),
                g.Count(i => i.Status == LabOrderStatus.ResultsEntered),
                g.Count(i => i.Status == LabOrderStatus.Verified)))
            .ToList();
    }
}
