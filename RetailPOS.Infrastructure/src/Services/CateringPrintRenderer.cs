/*
 * Turns a generic catering sheet description and the shop's details into one QuestPDF document,
 * then returns that document as a PDF and as one PNG per page inside a CateringPrintFileDto. File
 * is the entry point: it calls Create once and renders both outputs from the same Document. Create
 * picks text direction and the shop's Arabic or English name and address from the language code.
 * It then defines a single page template with a shop header, a content column and a footer.
 * Content that overflows continues onto further pages under the same header and footer.
 */
using RetailPOS.Application.DTOs;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Catering sheet renderer — produces a PDF and rasterises it page-by-page
/// into PNG images. Works for all catering sheets — invitation & vendor order (RTL)
/// and customer order (LTR) — through one generic <see cref="Doc"/>.</summary>
internal static class CateringPrintRenderer
{
    /// <summary>
    /// Set only in the page's default text style, so every span inherits this family and later
    /// calls change only size, weight or colour.
    /// </summary>
    private const string Font = "Tahoma"; // Latin + Arabic

    /// <summary>
    /// The number of cells written per row comes from Headers.Count. Widths gives one relative
    /// column weight each. NumberColumns holds zero-based indexes that are right-aligned in both
    /// header and body. Note replaces the table only when Rows is empty.
    /// </summary>
    public sealed record Section(
        string Title,
        IReadOnlyList<string> Headers,
        IReadOnlyList<float> Widths,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        IReadOnlyCollection<int>? NumberColumns = null,
        string? Note = null);

    /// <summary>
    /// Info pairs are laid out two per row, and a null value prints as empty. Totals marked Strong
    /// are bold at 11 points. Terms are numbered from 1. PageWord is printed before "current /
    /// total" in the footer.
    /// </summary>
    public sealed record Doc(
        string Title,
        string? Banner,
        IReadOnlyList<(string Label, string? Value)> Info,
        IReadOnlyList<Section> Sections,
        IReadOnlyList<(string Label, string Value, bool Strong)> Totals,
        IReadOnlyList<string> Terms,
        string? TermsTitle,
        IReadOnlyList<string> Signatures,
        string PageWord);

    /// <summary>
    /// An A4 page at 110 DPI rasterises to about 909 × 1286 pixels, one image per PDF page.
    /// </summary>
    public static CateringPrintFileDto File(string fileName, Doc doc, BillShopDto shop, string language)
    {
        var document = Create(doc, shop, language);
        return new CateringPrintFileDto(
            fileName,
            document.GeneratePdf(),
            [.. document.GenerateImages(new ImageGenerationSettings
            {
                ImageFormat = ImageFormat.Png,
                RasterDpi = 110
            })]);
    }

    private static Document Create(Doc d, BillShopDto shop, string language)
    {
        // ??= keeps any license already chosen elsewhere and falls back to Community only when
        // none is set.
        QuestPDF.Settings.License ??= LicenseType.Community;
        // Matching is exact and case-sensitive, so "ar" and "ur" give right-to-left while "AR" or
        // any other code stays left-to-right.
        var rtl = language is "ar" or "ur";
        // English is preferred and Arabic is the fallback when English is blank. Only "ar"
        // switches to the Arabic name, so Urdu still prints NameEn. If both names are blank the
        // result may be null, which the header turns into an empty string.
        var shopName = string.IsNullOrWhiteSpace(shop.NameEn) ? shop.NameAr : shop.NameEn;
        if (language == "ar" && !string.IsNullOrWhiteSpace(shop.NameAr)) shopName = shop.NameAr;
        // AddressEn is used even when blank. The header then skips the address line.
        var address = language == "ar" && !string.IsNullOrWhiteSpace(shop.AddressAr)
            ? shop.AddressAr : shop.AddressEn;

        return Document.Create(doc =>
        {
            doc.Page(p =>
            {
                p.Size(PageSizes.A4);
                p.Margin(12, Unit.Millimetre);
                p.DefaultTextStyle(t => t.FontFamily(Font).FontSize(9.5f).FontColor("#222222"));
                // Right-to-left direction is inherited by every element, so Rows/Columns flow
                // right→left and text aligns right.
                if (rtl) p.ContentFromRightToLeft();

                // The header repeats on every page.
                p.Header().Column(h =>
                {
                    h.Item().Row(r =>
                    {
                        // Without a non-empty logo the fixed 60-point slot is left out, so the
                        // name column takes the full width. FitArea scales the image to fit 60 ×
                        // 46 points.
                        if (shop.Logo is { Length: > 0 })
                            r.ConstantItem(60).Height(46).Image(shop.Logo).FitArea();
                        r.RelativeItem().PaddingHorizontal(8).Column(c =>
                        {
                            c.Item().Text(shopName ?? "").FontSize(15).Bold().FontColor("#7A2E0E");
                            if (!string.IsNullOrWhiteSpace(address))
                                c.Item().Text(address).FontSize(8.5f);
                            // Blank values are dropped before joining. If only an email is set, it
                            // prints alone. If neither is set, the result is an empty string and
                            // no line is written.
                            var contact = string.Join("   ",
                                new[] { shop.Phone, shop.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (contact.Length > 0) c.Item().Text(contact).FontSize(8.5f);
                        });
                    });
                    h.Item().PaddingTop(6).BorderBottom(1).BorderColor("#7A2E0E").PaddingBottom(3)
                        .AlignCenter().Text(d.Title).FontSize(13).Bold().FontColor("#7A2E0E");
                    if (!string.IsNullOrWhiteSpace(d.Banner))
                        h.Item().PaddingTop(4).Background("#FFF3CD").Padding(3)
                            .AlignCenter().Text(d.Banner).Bold().FontColor("#8A6D00");
                });

                p.Content().PaddingVertical(8).Column(col =>
                {
                    col.Spacing(8);

                    // With two relative columns the pairs fill each row in turn, so an odd count
                    // leaves the last row half filled.
                    if (d.Info.Count > 0)
                        col.Item().Border(0.6f).BorderColor("#999999").Padding(6).Table(t =>
                        {
                            t.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); });
                            foreach (var (label, value) in d.Info)
                                t.Cell().PaddingVertical(1).Text(x =>
                                {
                                    x.Span(label + ": ").SemiBold();
                                    x.Span(value ?? "");
                                });
                        });

                    foreach (var s in d.Sections)
                    {
                        col.Item().Column(c =>
                        {
                            if (!string.IsNullOrWhiteSpace(s.Title))
                                c.Item().Background("#7A2E0E").PaddingHorizontal(6).PaddingVertical(2)
                                    .Text(s.Title).FontSize(9.5f).Bold().FontColor("#FFFFFF");

                            // This return exits only this section's lambda, so the loop moves on
                            // to the next section. If there are no rows and no note, a table with
                            // only its header still prints.
                            if (s.Rows.Count == 0 && !string.IsNullOrWhiteSpace(s.Note))
                            {
                                c.Item().PaddingVertical(3).Text(s.Note)
                                    .FontColor("#666666").Italic();
                                return;
                            }

                            c.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cs =>
                                {
                                    foreach (var w in s.Widths) cs.RelativeColumn(w);
                                });
                                t.Header(h =>
                                {
                                    for (var i = 0; i < s.Headers.Count; i++)
                                    {
                                        var cellBuilder = h.Cell().BorderBottom(0.6f).BorderColor("#999999")
                                            .PaddingVertical(2).PaddingHorizontal(2);
                                        // ?.Contains(...) == true turns a null NumberColumns into
                                        // false, so no column is right-aligned.
                                        var num = s.NumberColumns?.Contains(i) == true;
                                        if (num) cellBuilder = cellBuilder.AlignRight();
                                        cellBuilder.Text(s.Headers[i]).FontSize(8.5f).SemiBold();
                                    }
                                });
                                foreach (var row in s.Rows)
                                {
                                    for (var i = 0; i < s.Headers.Count; i++)
                                    {
                                        var cellBuilder = t.Cell().BorderBottom(0.3f).BorderColor("#DDDDDD")
                                            .PaddingVertical(2).PaddingHorizontal(2);
                                        var num = s.NumberColumns?.Contains(i) == true;
                                        if (num) cellBuilder = cellBuilder.AlignRight();
                                        // Short rows are padded and extra values are ignored. For
                                        // example, with four headers the row ["A","B"] prints "A",
                                        // "B", "", "".
                                        cellBuilder.Text(i < row.Count ? row[i] : "");
                                    }
                                }
                            });
                        });
                    }

                    if (d.Totals.Count > 0)
                        col.Item().AlignRight().Width(250).Table(t =>
                        {
                            t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); });
                            foreach (var (label, value, strong) in d.Totals)
                            {
                                var l = t.Cell().PaddingVertical(1.5f).Text(label);
                                var v = t.Cell().PaddingVertical(1.5f).AlignRight().Text(value);
                                // Strong styles the label and the value alike, so the pair reads
                                // as one emphasised line.
                                if (strong) { l.FontSize(11).Bold(); v.FontSize(11).Bold(); }
                            }
                        });

                    if (d.Terms.Count > 0)
                        col.Item().PaddingTop(4).Column(c =>
                        {
                            if (!string.IsNullOrWhiteSpace(d.TermsTitle))
                                c.Item().Text(d.TermsTitle).SemiBold();
                            // The counter advances for every entry, blank ones included.
                            var n = 1;
                            foreach (var term in d.Terms)
                                c.Item().Text(n++ + ". " + term).FontSize(8.5f);
                        });
                });

                // The footer repeats on each page, so signature lines appear on every page, not
                // just the last.
                p.Footer().Column(f =>
                {
                    if (d.Signatures.Count > 0)
                        f.Item().PaddingBottom(4).Row(r =>
                        {
                            foreach (var sig in d.Signatures)
                            {
                                r.RelativeItem().Column(c =>
                                {
                                    c.Item().PaddingTop(16).LineHorizontal(0.5f).LineColor("#666666");
                                    c.Item().Text(sig).FontSize(8);
                                });
                                // A 30-point spacer follows every signature, the last one
                                // included. For example, three signatures share roughly 527 − 90 =
                                // 437 points, about 146 each.
                                r.ConstantItem(30);
                            }
                        });
                    // With PageWord "Page", the second of three pages prints "Page 2 / 3".
                    f.Item().AlignCenter().Text(x =>
                    {
                        x.DefaultTextStyle(s => s.FontSize(8).FontColor("#666666"));
                        x.Span(d.PageWord + " ");
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
                });
            });
        });
    }
}
