/*
 * Builds one A4 prescription page from a `Data` record and renders it either as a PDF byte array
 * or as one PNG per page. Both `Pdf` and `Images` call `Create`, which builds the whole layout: a
 * header with the shop identity and prescription number, a content column, and a footer with a
 * signature line and page counter. The content column holds patient details, allergies, vitals,
 * diagnosis, the medicine table, advice and follow-up. Every visible label goes through the local
 * `T` lookup, so a missing translation shows the English word rather than an empty cell.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Prescription preview/print document (QuestPDF). The same document is rendered either to PDF
/// (A4 — what the doctor saves / prints from the print dialog) or to PNG pages (the on-screen
/// preview). One sizing, one look.
///
/// Bilingual: <see cref="Data.Words"/> carries the UI's resolved label strings keyed by
/// "Rx*" keys (RxPatient, RxMedicine, ...). Falls back to the English word per-string if a
/// key is missing or blank. RTL layout when language is ar/ur.
/// </summary>
internal static class PrescriptionRenderer
{
    private const string Font = "Tahoma";

    /// <param name="Words">
    /// Translated label/string table keyed by label key, e.g. { "RxTitle" → "وصفة", ... }.
    /// </param>
    public sealed record Data(
        RxDto Rx,
        ClinicVitalsDto? Vitals,
        BillShopDto Shop,
        string Language,                                  // "en" / "ar" / "ur"
        IReadOnlyDictionary<string, string> Words);

    /// <summary>
    /// Each call builds a fresh document through `Create`, so no layout state is kept between
    /// renders.
    /// </summary>
    public static byte[] Pdf(Data data) => Create(data).GeneratePdf();

    /// <summary>one PNG per page, at <paramref name="dpi"/> clamped to 48–300</summary>
    public static IReadOnlyList<byte[]> Images(Data data, int dpi) =>
        Create(data).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = Math.Clamp(dpi, 48, 300),
        }).ToList();

    /// <summary>
    /// Returns an unrendered document description; the caller chooses PDF or image output.
    /// </summary>
    private static QuestPDF.Fluent.Document Create(Data d)
    {
        // Sets the Community license only when none has been configured, so a license set
        // elsewhere is kept.
        if (QuestPDF.Settings.License is null)
            QuestPDF.Settings.License = LicenseType.Community;

        var rx = d.Rx;
        var rtl = d.Language is "ar" or "ur";
        var accent = "#1F4E79";

        // Arabic uses the Arabic name when it is present; every other language, Urdu included,
        // uses the English name and falls back to the Arabic one. For example, with Language "ur",
        // NameEn blank and NameAr set, the Arabic name is shown.
        var shopName = d.Language == "ar" && !string.IsNullOrWhiteSpace(d.Shop.NameAr)
            ? d.Shop.NameAr!
            : (string.IsNullOrWhiteSpace(d.Shop.NameEn) ? d.Shop.NameAr : d.Shop.NameEn!);
        // Address has no reverse fallback: outside Arabic it is always `AddressEn`, which may be
        // blank and is then skipped.
        var address = d.Language == "ar" && !string.IsNullOrWhiteSpace(d.Shop.AddressAr)
            ? d.Shop.AddressAr!
            : d.Shop.AddressEn;

        // Exact, case-sensitive match; any other state value renders as an active prescription.
        bool cancelled = rx.State == "Cancelled";

        // Whitespace-only translations count as missing, so the English fallback is used.
        string T(string key, string fallback) =>
            d.Words.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

        return Document.Create(doc => doc.Page(p =>
        {
            p.Size(PageSizes.A4);
            p.Margin(14, Unit.Millimetre);
            p.DefaultTextStyle(t => t.FontFamily(Font).FontSize(10).FontColor("#222222"));
            // Mirrors the page layout so rows and tables flow from the right for Arabic and Urdu.
            if (rtl) p.ContentFromRightToLeft();

            p.Header().Column(h =>
            {
                h.Item().Row(r =>
                {
                    // The logo slot is added only for non-empty bytes; without it the name column
                    // takes the full row width.
                    if (d.Shop.Logo is { Length: > 0 })
                        r.ConstantItem(60).Height(46).Image(d.Shop.Logo).FitArea();
                    r.RelativeItem().PaddingHorizontal(8).Column(c =>
                    {
                        c.Item().Text(shopName).FontSize(15).Bold().FontColor(accent);
                        if (!string.IsNullOrWhiteSpace(address)) c.Item().Text(address).FontSize(8.5f);
                        // Phone and email are joined with three spaces, and blank ones are
                        // dropped; if both are blank the string is empty and no line is emitted.
                        var contact = string.Join("   ",
                            new[] { d.Shop.Phone, d.Shop.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        if (contact.Length > 0) c.Item().Text(contact).FontSize(8.5f);
                    });
                });
                h.Item().PaddingTop(6).BorderBottom(1).BorderColor(accent).PaddingBottom(3).Row(r =>
                {
                    r.RelativeItem().Text(T("RxTitle", "Prescription")).FontSize(13).Bold().FontColor(accent);
                    r.RelativeItem().AlignRight().Text(rx.RxNo + "   " + rx.RxDate.ToString("dd/MM/yyyy")).SemiBold();
                });

                // Banner placed in the header, so it is drawn on every page of a cancelled
                // prescription.
                if (cancelled)
                    h.Item().PaddingTop(4).Background("#F8D7DA").Padding(3).AlignCenter()
                        .Text(T("RxCancelled", "CANCELLED")).FontColor("#842029").Bold();
            });

            p.Content().PaddingVertical(8).Column(col =>
            {
                // Spacing applies only between items that are actually added, so skipped optional
                // sections leave no gaps.
                col.Spacing(8);

                // ----- patient box -----
                col.Item().Border(0.6f).BorderColor("#999999").Padding(6).Table(t =>
                {
                    // Two equal columns; cells fill left to right, so each pair of `Cell` calls
                    // makes one row.
                    t.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); });

                    // Null values print as empty text after the label.
                    static void Cell(string label, string value, ref TableDescriptor t) =>
                        t.Cell().PaddingVertical(1).Text(x => { x.Span(label + ": ").SemiBold(); x.Span(value ?? ""); });

                    Cell(T("RxPatient", "Patient"), rx.PatientName, ref t);
                    Cell(T("RxMrn", "MRN"), rx.Mrn, ref t);
                    // Only the exact values "Male" and "Female" are translated; anything else
                    // yields an empty string, and the gender part is left out.
                    var gender = rx.Gender switch
                    {
                        "Male" => T("RxMale", "Male"),
                        "Female" => T("RxFemale", "Female"),
                        _ => "",
                    };
                    // For example, age 34 and "Male" gives "34 yrs / Male"; no age and "Female"
                    // gives " / Female"; neither gives an empty value after the label.
                    Cell(T("RxAgeGender", "Age / Gender"),
                        (rx.AgeYears is { } a ? a + " " + T("RxYears", "yrs") : "") + (gender.Length > 0 ? " / " + gender : ""), ref t);
                    Cell(T("RxDoctor", "Doctor"), rx.DoctorName + (string.IsNullOrWhiteSpace(rx.DoctorSpeciality) ? "" : " (" + rx.DoctorSpeciality + ")"), ref t);
                    // When present this becomes a fifth cell, so the last row holds only one
                    // filled column.
                    if (!string.IsNullOrWhiteSpace(rx.DoctorRegistrationNo)) Cell(T("RxRegNo", "Reg. no."), rx.DoctorRegistrationNo!, ref t);
                });

                if (!string.IsNullOrWhiteSpace(rx.Allergies))
                    col.Item().Text(t =>
                    {
                        t.Span(T("RxAllergies", "Allergies") + ": ").Bold().FontColor("#B00020");
                        t.Span(rx.Allergies).FontColor("#B00020");
                    });

                // ----- vitals -----
                if (d.Vitals is { } v)
                {
                    var chips = new List<string>();
                    // Blood pressure is shown only when both systolic and diastolic values exist.
                    if (v.SystolicBp is { } sys && v.DiastolicBp is { } dia) chips.Add($"{T("RxBp", "BP")} {sys}/{dia}");
                    // The "0.#" format keeps at most one decimal and drops a trailing zero: 37.0
                    // prints "37", 36.84 prints "36.8".
                    if (v.TemperatureC is { } temp) chips.Add($"{T("RxTemp", "Temp")} {temp:0.#}°C");
                    if (v.PulseBpm is { } pul) chips.Add($"{T("RxPulse", "Pulse")} {pul}");
                    if (v.WeightKg is { } kg) chips.Add($"{T("RxWeight", "Weight")} {kg:0.#} kg");
                    if (v.Spo2 is { } spo) chips.Add($"SpO2 {spo}%");
                    // When every vital is null the line is omitted, even though a vitals record
                    // was supplied.
                    if (chips.Count > 0)
                        col.Item().Text(string.Join("   ", chips)).FontSize(9);
                }

                if (!string.IsNullOrWhiteSpace(rx.Diagnosis))
                    col.Item().Text(t =>
                    {
                        t.Span(T("RxDiagnosis", "Diagnosis") + ": ").SemiBold();
                        t.Span(rx.Diagnosis);
                    });

                // ----- Rx table -----
                col.Item().Text("Rx").FontSize(20).Bold().FontColor(accent);
                col.Item().Table(t =>
                {
                    // Six columns; each medicine line below must emit exactly six cells in this
                    // order, or later cells shift into the wrong columns.
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(22);   // #
                        c.RelativeColumn(4);    // drug
                        c.RelativeColumn(1.6f); // dose
                        c.RelativeColumn(2);    // frequency
                        c.RelativeColumn(1.3f); // duration
                        c.RelativeColumn(3);    // instructions
                    });

                    static void Head(string s, ref TableCellDescriptor h) =>
                        h.Cell().BorderBottom(0.6f).BorderColor("#999999").PaddingVertical(2).Text(s).SemiBold().FontSize(9);

                    // The table header repeats on each page when the medicine list spans several
                    // pages.
                    t.Header(h =>
                    {
                        Head("#", ref h);
                        foreach (var hd in new[] {
                            T("RxMedicine", "Medicine"),
                            T("RxDose", "Dose"),
                            T("RxFrequency", "Frequency"),
                            T("RxDuration", "Duration"),
                            T("RxInstructions", "Instructions")
                        })
                            Head(hd, ref h);
                    });

                    static void Cell(string s, bool bold, ref TableDescriptor t)
                    {
                        var cellDesc = t.Cell().BorderBottom(0.3f).BorderColor("#DDDDDD").PaddingVertical(3);
                        var tx = cellDesc.Text(s);
                        if (bold) tx.SemiBold();
                    }

                    // Row numbers start at 1 and follow the order of `rx.Lines`.
                    int n = 0;
                    foreach (var l in rx.Lines)
                    {
                        n++;
                        Cell(n.ToString(), false, ref t);
                        Cell(l.MedicineName, true, ref t);
                        Cell(l.Dosage ?? "", false, ref t);
                        Cell(l.Frequency ?? "", false, ref t);
                        // Duration is blank when `DurationDays` is null; 5 becomes "5 days" in
                        // English.
                        Cell((l.DurationDays is { } days ? days + " " + T("RxDays", "days") : ""), false, ref t);
                        Cell(l.Instructions ?? "", false, ref t);
                    }
                });

                if (!string.IsNullOrWhiteSpace(rx.Advice))
                    col.Item().Text(t =>
                    {
                        t.Span(T("RxAdvice", "Advice") + ": ").SemiBold();
                        t.Span(rx.Advice);
                    });

                // Printed only when a follow-up date is set.
                if (rx.FollowUpDate is { } f)
                    col.Item().Text(x => { x.Span(T("RxFollowUp", "Follow-up") + ": ").SemiBold(); x.Span(f.ToString("dd/MM/yyyy")); });
            });

            p.Footer().Row(r =>
            {
                r.RelativeItem().Column(c =>
                {
                    c.Item().PaddingTop(20).LineHorizontal(0.5f).LineColor("#666666");
                    c.Item().Text(T("RxSignature", "Doctor's signature / stamp")).FontSize(8.5f);
                });
                // Fixed 40-point gap separating the signature block from the page counter.
                r.ConstantItem(40);
                // `CurrentPageNumber` and `TotalPages` are filled in per page at render time, for
                // example "Page 1 / 2".
                r.RelativeItem().AlignRight().AlignBottom().Text(x =>
                {
                    x.DefaultTextStyle(t => t.FontSize(8).FontColor("#666666"));
                    x.Span(T("RxPage", "Page") + " ");
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            });
        }));
    }
}
