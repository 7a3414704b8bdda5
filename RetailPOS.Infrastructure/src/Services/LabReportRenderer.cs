/*
 * Turns a lab order into an A4 laboratory report with QuestPDF and returns it either as PDF bytes
 * or as one PNG image per page. Both entry points build the same document through Create. Create
 * settles the language-dependent choices first: direction, shop name, address and test names. It
 * then lays out a repeating header, a patient block, one results table per department, a flag
 * legend and notes, and a footer with signature and page numbers. Labels come from the supplied
 * word dictionary through a local helper with English fallbacks, and FlagMark supplies the short
 * codes shown in the Flag column.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Draws a lab order as a laboratory report: a branded header, the
/// patient, the results grouped by department, and a verification
/// signature.
///
/// Every label comes in the display language from the supplied words,
/// falling back to English. The layout is RTL for ar/ur.
/// QuestPDF colours are given as hex strings.
/// </summary>
internal static class LabReportRenderer
{
    /// <summary>Font with Arabic glyphs.</summary>
    private const string Font = "Tahoma";

    /// <summary>
    /// Words maps label keys such as "LabPatient" to translated text; a missing or blank entry
    /// makes the English fallback appear instead.
    /// </summary>
    public sealed record Data(
        LabOrderDetailDto Order,
        BillShopDto Shop,
        string Language,
        IReadOnlyDictionary<string, string> Words);

    public static byte[] Pdf(Data data) =>
        Create(data).GeneratePdf();

    /// <summary>
    /// The resolution is clamped to 48..300 before rasterising, so 600 renders at 300 and 20
    /// renders at 48.
    /// </summary>
    public static IReadOnlyList<byte[]> Images(Data data, int dpi) =>
        Create(data).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = Math.Clamp(dpi, 48, 300)
        }).ToList();

    /// <summary>
    /// These codes are the ones explained by the "LabFlagKey" legend; "None", "Normal" and any
    /// unrecognised flag produce an empty cell.
    /// </summary>
    public static string FlagMark(string flag) => flag switch
    {
        "Low" => "L",
        "High" => "H",
        "CriticalLow" => "LL",
        "CriticalHigh" => "HH",
        "Abnormal" => "A",
        _ => ""
    };

    private static Document Create(Data d)
    {
        // The license is assigned only when none has been set yet, so a license configured
        // elsewhere is kept.
        QuestPDF.Settings.License ??= LicenseType.Community;

        var o = d.Order;
        // Only the exact codes "ar" and "ur" switch to right-to-left; a regional code such as
        // "ar-SA" stays left-to-right.
        var rtl = d.Language is "ar" or "ur";
        var accent = "#1F4E79"; // dark blue
        // This flag controls both the preliminary banner in the header and whether the verifier's
        // name is printed in the footer.
        var verified = o.Status == "Verified";

        // The English name is used unless it is blank, in which case the Arabic name is used; for
        // "ar" a non-blank Arabic name always wins, while "ur" keeps the English choice.
        var shopName = string.IsNullOrWhiteSpace(d.Shop.NameEn)
            ? d.Shop.NameAr
            : d.Shop.NameEn;
        if (d.Language == "ar" && !string.IsNullOrWhiteSpace(d.Shop.NameAr))
            shopName = d.Shop.NameAr;

        // The Arabic address is used only for "ar" when it is non-blank; the English fallback may
        // be blank, and the header then skips the address line.
        var address = d.Language == "ar" && !string.IsNullOrWhiteSpace(d.Shop.AddressAr)
            ? d.Shop.AddressAr
            : d.Shop.AddressEn;

        // A blank translation is treated like a missing key, so the report never shows an empty
        // label.
        string Word(string key, string fallback) =>
            d.Words.TryGetValue(key, out var w) && !string.IsNullOrWhiteSpace(w) ? w : fallback;

        // A blank localised name, or any language other than ar/ur, falls back to TestName.
        string PickName(LabOrderItemDto item) => d.Language switch
        {
            "ar" when !string.IsNullOrWhiteSpace(item.TestNameArabic) => item.TestNameArabic,
            "ur" when !string.IsNullOrWhiteSpace(item.TestNameUrdu) => item.TestNameUrdu,
            _ => item.TestName
        };

        return Document.Create(doc => doc.Page(p =>
        {
            p.Size(PageSizes.A4);
            p.Margin(12, Unit.Millimetre);
            p.DefaultTextStyle(t => t.FontFamily(Font).FontSize(9.5f).FontColor("#222222"));
            // This mirrors the whole page, so header rows and table columns run from the right
            // edge.
            if (rtl) p.ContentFromRightToLeft();

            p.Header().Column(h =>
            {
                h.Item().Row(r =>
                {
                    // The logo slot is added only for a non-empty image, so without a logo the
                    // name column takes the full width.
                    if (d.Shop.Logo is { Length: > 0 })
                        r.ConstantItem(60).Height(46).Image(d.Shop.Logo).FitArea();
                    r.RelativeItem().PaddingHorizontal(8).Column(c =>
                    {
                        c.Item().Text(shopName).FontSize(15).Bold().FontColor(accent);
                        if (!string.IsNullOrWhiteSpace(address))
                            c.Item().Text(address).FontSize(8.5f);
                        // Blank phone or email values are dropped before joining, and the contact
                        // line is omitted when both are blank.
                        var contact = string.Join("   ",
                            new[] { d.Shop.Phone, d.Shop.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        if (contact.Length > 0)
                            c.Item().Text(contact).FontSize(8.5f);
                    });
                });
                h.Item().PaddingTop(6).BorderBottom(1).BorderColor(accent)
                    .PaddingBottom(3).AlignCenter()
                    .Text(Word("LabReport", "Laboratory Report")).FontSize(13).Bold()
                    .FontColor(accent);
                // Because this sits in the page header, the preliminary banner repeats on every
                // page of an unverified report.
                if (!verified)
                    h.Item().PaddingTop(4)
                        .Background("#FFF3CD").Padding(3).AlignCenter()
                        .Text(Word("LabNotVerified", "PRELIMINARY - not verified yet"))
                        .FontColor("#8A6D00").Bold();
            });

            p.Content().PaddingVertical(8).Column(col =>
            {
                col.Spacing(8);

                // With two equal columns, each Field call fills one cell, so the eight fields
                // below fill four rows left to right in pairs.
                col.Item().Border(0.6f).BorderColor("#999999").Padding(6).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(); c.RelativeColumn();
                    });
                    // A null value prints as an empty string after the bold label.
                    static void Field(string label, string value, TableDescriptor tt)
                    {
                        tt.Cell().PaddingVertical(1).Text(text =>
                        {
                            text.Span(label + ": ").SemiBold();
                            text.Span(value ?? "");
                        });
                    }
                    var gender = o.Gender switch
                    {
                        "Male" => Word("LabMale", "Male"),
                        "Female" => Word("LabFemale", "Female"),
                        _ => ""
                    };
                    Field(Word("LabPatient", "Patient"), o.PatientName, t);
                    Field(Word("LabOrderNo", "Lab no."), o.OrderNo, t);
                    Field(Word("LabMrn", "MRN"), o.Mrn, t);
                    Field(Word("LabSampleId", "Sample ID"), o.SampleBarcode, t);
                    // Age 34 with "Female" gives "34 yrs / Female"; no age with "Male" gives " /
                    // Male"; with neither, the value is empty.
                    Field(Word("LabAgeGender", "Age / Gender"),
                        (o.AgeYears is int a ? a + " " + Word("LabYears", "yrs") : "")
                        + (gender.Length > 0 ? " / " + gender : ""), t);
                    // The collection time falls back to the order date, and "/" in this format
                    // string becomes the current culture's date separator.
                    Field(Word("LabCollected", "Collected"),
                        (o.SampleCollectedAt ?? o.OrderDate).ToString("dd/MM/yyyy HH:mm"), t);
                    Field(Word("LabReferrer", "Referred by"), o.ReferrerName, t);
                    // An unverified report shows the local time at rendering as its reported time.
                    Field(Word("LabReported", "Reported"),
                        (o.VerifiedAt ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm"), t);
                });

                // GroupBy keeps departments in the order they first appear in Items, and each
                // group gets its own banner and table.
                foreach (var dept in o.Items.GroupBy(i => i.Department))
                {
                    col.Item().Column(c =>
                    {
                        c.Item().Background(accent)
                            .PaddingHorizontal(6).PaddingVertical(2)
                            .Text(dept.Key.ToUpperInvariant())
                            .FontColor("#FFFFFF").Bold().FontSize(9.5f);

                        c.Item().Table(t =>
                        {
                            // The flag column is fixed at 34 points, and the rest is shared 4 : 2
                            // : 1.4 : 2.6, so the test name gets 40 percent of the remaining
                            // width.
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(4);   // test
                                cd.RelativeColumn(2);   // result
                                cd.ConstantColumn(34);  // flag
                                cd.RelativeColumn(1.4f); // unit
                                cd.RelativeColumn(2.6f); // range
                            });
                            // QuestPDF repeats a table header when a department's table breaks
                            // across pages.
                            t.Header(h =>
                            {
                                foreach (var label in new[]
                                {
                                    Word("LabTest", "Test"), Word("LabResult", "Result"),
                                    Word("LabFlag", "Flag"), Word("LabUnit", "Unit"),
                                    Word("LabRange", "Reference range")
                                })
                                    h.Cell().BorderBottom(0.6f).BorderColor("#999999")
                                        .PaddingVertical(2)
                                        .Text(label).SemiBold().FontSize(8.5f);
                            });

                            // Items are sorted by SortOrder only within their department.
                            foreach (var i in dept.OrderBy(x => x.SortOrder))
                            {
                                // Any flag other than "None" or "Normal" counts as abnormal,
                                // including values FlagMark leaves blank, so the whole row is
                                // drawn in red.
                                var abnormal = i.Flag is not ("None" or "Normal");
                                // A numeric result uses DecimalPlaces clamped to 0..4 with
                                // invariant formatting, so 5.456 with one place prints "5.5". Free
                                // text is used only when there is no number.
                                var resultText = i.ResultValue is decimal v
                                    ? v.ToString("F" + Math.Clamp(i.DecimalPlaces, 0, 4), CultureInfo.InvariantCulture)
                                    : i.ResultText ?? "";

                                // Exactly five cells per row match the five column definitions;
                                // adding or removing one would shift every following cell.
                                Cell(t.Cell(), PickName(i), bold: true, abnormal: abnormal);
                                Cell(t.Cell(), resultText, abnormal: abnormal);
                                Cell(t.Cell(), FlagMark(i.Flag), abnormal: abnormal);
                                Cell(t.Cell(), i.Unit ?? "", abnormal: abnormal);
                                Cell(t.Cell(), i.RangeText ?? "", abnormal: abnormal);

                                // Remarks take a full-width row, spanning all five columns,
                                // directly under their test.
                                if (!string.IsNullOrWhiteSpace(i.Remarks))
                                    t.Cell().ColumnSpan(5).PaddingLeft(10).PaddingBottom(2)
                                        .Text(Word("LabRemarks", "Remarks") + ": " + i.Remarks)
                                        .FontSize(8.5f).Italic();
                            }
                        });
                    });
                }

                col.Item().Text(
                    Word("LabFlagKey", "L = low, H = high, LL / HH = critical, A = abnormal"))
                    .FontSize(8).FontColor("#666666");

                if (!string.IsNullOrWhiteSpace(o.Notes))
                    col.Item().Text(o.Notes).FontSize(8.5f);
            });

            // The footer repeats on each page, and the page count is filled in by QuestPDF after
            // layout.
            p.Footer().Column(f =>
            {
                f.Item().PaddingBottom(4).Row(r =>
                {
                    r.RelativeItem().Column(c =>
                    {
                        // The name is printed only for a verified order; otherwise a dash marks
                        // the signature block as unsigned.
                        c.Item().Text(Word("LabVerifiedBy", "Verified by") + ": "
                            + (verified ? o.VerifiedByName : "-")).SemiBold();
                        c.Item().PaddingTop(14).LineHorizontal(0.5f).LineColor("#666666");
                        c.Item().Text(Word("LabSignature", "Pathologist / signature")).FontSize(8);
                    });
                    // This empty 40-point item keeps a fixed gap between the signature block and
                    // the disclaimer.
                    r.ConstantItem(40);
                    r.RelativeItem().AlignRight().AlignBottom().Text(
                        Word("LabDisclaimer", "This report is valid only with a verification signature. Results relate to the sample received."))
                        .FontSize(7.5f).FontColor("#666666");
                });
                f.Item().AlignCenter().Text(x =>
                {
                    x.DefaultTextStyle(s => s.FontSize(8).FontColor("#666666"));
                    x.Span(Word("LabPage", "Page") + " ");
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            });
        }));
    }

    /// <summary>
    /// The abnormal style overrides bold: abnormal text is red and bold, otherwise bold text is
    /// semibold, and all other text is plain.
    /// </summary>
    private static void Cell(IContainer cell, string text, bool bold = false, bool abnormal = false)
    {
        var t = cell.BorderBottom(0.3f).BorderColor("#DDDDDD").PaddingVertical(2)
            .Text(text);
        if (abnormal) t.FontColor("#B00020").Bold();
        else if (bold) t.SemiBold();
    }
}
