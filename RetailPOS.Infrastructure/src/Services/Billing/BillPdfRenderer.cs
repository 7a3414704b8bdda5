/*
 * Turns a BillDocumentDto into a QuestPDF document and exports it either as PDF bytes or as PNG
 * images of its pages. Both public methods go through Create. Create clamps the page settings,
 * picks the paper size and orientation, and lays out a single page template: a repeating header, a
 * content column, a footer and an optional watermark stamp. Labels are looked up in bill.Words,
 * and a key with "2" appended gives the second-language form of the same label. Helpers receive
 * the clamped font size and the checked accent colour as arguments. Each item section is split at
 * page-break rows into separate tables.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// Draws a <see cref="BillDocumentDto"/> onto a page - header block, title bars, fact boxes,
/// item tables, totals, notes, signatures and an optional watermark.
/// </summary>
internal static class BillPdfRenderer
{
    // Tahoma carries Arabic/Urdu shaping.
    const string Font = "Tahoma";

    /// <summary>
    /// Builds a new document on every call. Create assigns the Community license first when no
    /// license is set, so callers need no setup step.
    /// </summary>
    public static byte[] Pdf(BillDocumentDto bill) => Create(bill).GeneratePdf();

    /// <summary>The same pages as PNG images.</summary>
    public static IReadOnlyList<byte[]> Images(BillDocumentDto bill, int dpi) =>
        Create(bill).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = Math.Clamp(dpi, 48, 300)
        }).ToList();

    /// <summary>
    /// Resolves the page settings once, then captures them, together with the W and W2 lookups, in
    /// the layout lambdas. Every helper below draws with the same clamped values.
    /// </summary>
    static Document Create(BillDocumentDto bill)
    {
        // ??= assigns only when the license is still null, so a license set elsewhere in the
        // process is kept.
        QuestPDF.Settings.License ??= LicenseType.Community;
        // A null Page falls back to a default BillPage, so none of the setting reads below can hit
        // null.
        var page = bill.Page ?? new BillPage();
        // For example, a FontSize of 20 becomes 14 and a FontSize of 3 becomes 6. Helpers draw
        // some text up to 2 points smaller than this, so the smallest text is 4 points.
        var font = (float)Math.Clamp(page.FontSize, 6, 14);
        // When the accent is missing or not "#RRGGBB", this fixed blue is used instead.
        var accent = ValidColor(page.AccentColor) ?? "#1F4E79";
        // Any value other than A5, Letter or Legal, A4 included, gives A4.
        var size = page.Size switch { BillPaperSize.A5 => PageSizes.A5, BillPaperSize.Letter => PageSizes.Letter, BillPaperSize.Legal => PageSizes.Legal, _ => PageSizes.A4 };
        // Auto follows the widest table: many or wide columns switch to landscape rather
        // than shrink every cell.
        var widest = bill.Sections.Count == 0 ? 0 : bill.Sections.Max(s => s.Columns.Sum(c => c.Width));
        // Any value other than Landscape or Portrait uses the automatic rule. With the example sum
        // of 14, which exceeds 12, the page turns landscape. Any section with 11 or more columns
        // also turns it landscape.
        var landscape = page.Orientation switch
        {
            BillOrientation.Landscape => true,
            BillOrientation.Portrait => false,
            _ => widest > 12 || bill.Sections.Any(s => s.Columns.Count > 10)
        };

        // A missing translation prints the key itself, for example "NoItems", rather than failing.
        string W(string key) => bill.Words.TryGetValue(key, out var value) ? value : key;
        // Looks up the key with "2" appended, for example "Terms2". It returns null when absent,
        // and Both then shows the first heading alone.
        string? W2(string key) => bill.Words.TryGetValue(key + "2", out var value) ? value : null;

        return Document.Create(doc => doc.Page(p =>
        {
            // Landscape() swaps the chosen size's width and height.
            p.Size(landscape ? size.Landscape() : size);
            p.Margin((float)Math.Clamp(page.MarginMm, 4, 30), Unit.Millimetre);
            p.DefaultTextStyle(t => t.FontFamily(Font).FontSize(font).FontColor("#222222"));
            if (bill.RightToLeft) p.ContentFromRightToLeft();

            // Repeats on every page: a long bill's later pages still say whose they are.
            p.Header().Column(h =>
            {
                // Shop block on the first page; a slim meta row on the pages after it.
                h.Item().ShowOnce().Element(c => ShopHeader(c, bill, font, accent));
                // SkipOnce hides this row on the first page, where ShopHeader is shown instead.
                // The row falls back to the Arabic name when the English name is blank.
                h.Item().SkipOnce().PaddingBottom(4).BorderBottom(0.6f).BorderColor(accent).Row(r =>
                {
                    r.RelativeItem().Text(string.IsNullOrWhiteSpace(bill.Shop.NameEn) ? bill.Shop.NameAr : bill.Shop.NameEn)
                        .SemiBold();
                    r.RelativeItem().AlignCenter().Text(bill.Title).SemiBold().FontColor(accent);
                    r.RelativeItem().AlignRight()
                        .Text($"{bill.BillNo}  {bill.BilledTo}")
                        .FontSize(font - 1);
                });
            });
            p.Content().PaddingTop(4).Column(col =>
            {
                // This 8-point gap separates every top-level block of the content.
                col.Spacing(8);
                col.Item().Element(c => TitleBar(c, bill, font, accent));
                col.Item().Element(c => InfoBoxes(c, bill, font, accent));
                // The header fact grid is drawn only when the bill has header facts.
                if (bill.HeaderFacts.Count > 0) col.Item().Element(c => FactGrid(c, bill.HeaderFacts, font));
                if (!string.IsNullOrWhiteSpace(bill.HeaderNote))
                    col.Item().Text(bill.HeaderNote).FontSize(font);
                foreach (var section in bill.Sections)
                    col.Item().Element(c => Section(c, section, page, font, accent));
                // All() is true for an empty sequence, so a bill with no sections at all also
                // shows the "no items" line.
                if (bill.Sections.All(s => s.Rows.Count == 0))
                    col.Item().PaddingVertical(10).AlignCenter()
                        .Text(W("NoItems")).Italic().FontColor(Colors.Grey.Darken1);
                // ShowEntire keeps the whole closing block on one page, moving it to the next page
                // rather than splitting totals from signatures.
                col.Item().ShowEntire().Column(close =>
                {
                    close.Item().ShowEntire().Row(r =>
                    {
                        // A weight of 1.25 against the summary's 1 gives the left column about 56%
                        // of the row width.
                        r.RelativeItem(1.25f).PaddingRight(10).Column(left =>
                        {
                            left.Spacing(5);
                            // The amount-in-words box is skipped when the first text is blank. The
                            // optional second text is right-aligned under it.
                            if (!string.IsNullOrWhiteSpace(bill.AmountInWords))
                                left.Item().Border(0.6f).BorderColor(Colors.Grey.Lighten1).Padding(5).Column(c =>
                                {
                                    c.Item().Text(Both(W("InWords"), W2("InWords"))).FontSize(font - 1)
                                        .FontColor(Colors.Grey.Darken2);
                                    c.Item().Text(bill.AmountInWords).SemiBold();
                                    if (!string.IsNullOrWhiteSpace(bill.AmountInWords2))
                                        c.Item().AlignRight().Text(bill.AmountInWords2).SemiBold();
                                });
                            // Block returns without drawing when its text is blank, so a heading
                            // never appears without content.
                            Block(left, Both(W("Terms"), W2("Terms")), bill.PaymentTerms, font);
                            Block(left, Both(W("Bank"), W2("Bank")), bill.BankDetails, font);
                            Block(left, Both(W("Notes"), W2("Notes")), bill.FooterNote, font);
                        });
                        // SummaryBox draws nothing when there are no summary lines, but this slot
                        // still takes its share of the row width.
                        r.RelativeItem().Element(c => SummaryBox(c, bill, font, accent, W, W2));
                    });
                    if (bill.FooterFacts.Count > 0) close.Item().Element(c => FactGrid(c, bill.FooterFacts, font));
                    if (!string.IsNullOrWhiteSpace(bill.ThankYou))
                        close.Item().PaddingTop(4).AlignCenter().Text(bill.ThankYou)
                            .SemiBold().FontColor(accent);
                    // Each signature gets an equal-width column with a rule above its caption. The
                    // 26-point top padding leaves room to sign.
                    if (bill.Signatures.Count > 0)
                        close.Item().ShowEntire().PaddingTop(26).Row(r =>
                        {
                            foreach (var s in bill.Signatures)
                                r.RelativeItem().PaddingHorizontal(10).Column(c =>
                                {
                                    c.Item().BorderTop(0.8f).BorderColor(Colors.Grey.Darken2).PaddingTop(2).AlignCenter()
                                        .Text(s).FontSize(font - 0.5f);
                                });
                        });
                    // Passes a single space as the separator, instead of Both's default double
                    // space, for this one-line disclaimer.
                    close.Item().PaddingTop(6).AlignCenter()
                        .Text(Both(W("NotTaxInvoice"), W2("NotTaxInvoice"), " "))
                        .FontSize(font - 2).FontColor(Colors.Grey.Darken1);
                });
            });
            p.Footer().Row(r =>
            {
                // DateTime.Now is the rendering machine's local clock at render time, not a date
                // taken from the bill.
                r.RelativeItem().Text($"{W("Printed")}: {DateTime.Now:dd-MM-yyyy HH:mm}")
                    .FontSize(font - 2).FontColor(Colors.Grey.Darken1);
                r.RelativeItem().AlignCenter().Text(bill.BillNo).FontSize(font - 2).FontColor(Colors.Grey.Darken1);
                // When page numbers are off, the else branch adds an empty item. The footer then
                // still has three equal columns and the bill number stays centred.
                if (page.ShowPageNumbers)
                    r.RelativeItem().AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(font - 2).FontColor(Colors.Grey.Darken1));
                        // QuestPDF fills in CurrentPageNumber and TotalPages during layout, so
                        // each page shows its own "n of m".
                        t.Span(W("Page") + " "); t.CurrentPageNumber();
                        t.Span(" " + W("Of") + " "); t.TotalPages();
                    });
                else
                    r.RelativeItem();
            });

            // The stamp is drawn in the foreground, over the content of every page. Its 8-digit
            // colour has a leading alpha pair, which QuestPDF reads as translucency, so the text
            // underneath stays readable.
            if (!string.IsNullOrWhiteSpace(bill.Stamp))
            {
                p.Foreground().AlignCenter().AlignMiddle().Rotate(-28).Border(3)
                    .BorderColor("#55C62828").PaddingHorizontal(16).PaddingVertical(4)
                    .Text(bill.Stamp).FontSize(64).Bold().FontColor("#55C62828");
            }
        }));
    }

    /// <summary>Joins two headings when the second is set and differs from the first.</summary>
    static string Both(string a, string b, string sep = "  ") =>
        string.IsNullOrWhiteSpace(b) || b == a ? a : a + sep + b;

    /// <summary>
    /// Draws the first-page shop block: an optional logo, a lead column in the bill's direction,
    /// and a right-hand Arabic column for English–Arabic bills.
    /// </summary>
    static void ShopHeader(IContainer c, BillDocumentDto bill, float font, string accent)
    {
        var s = bill.Shop;
        // Re-resolves Page with the same fallback as Create, because only the bill is passed in.
        var page = bill.Page ?? new BillPage();
        c.PaddingBottom(6).Row(r =>
        {
            // Logo first: it anchors the block whichever side the prints sit on.
            var logo = s.Logo;
            // The logo appears only when its bytes are non-empty and decode. Otherwise the text
            // column takes the full width.
            if (logo is { Length: > 0 } && LogoOk(logo))
                r.ConstantItem(70).Height(60)
                    .AlignMiddle().Image(logo).FitArea();
            r.RelativeItem().PaddingHorizontal(6).Column(col =>
            {
                // Direction decides LEAD: a right-to-left bill leads with the Arabic-script name.
                var lead = bill.RightToLeft && !string.IsNullOrWhiteSpace(s.NameAr);
                // The Arabic name leads only on a right-to-left bill that has one. Otherwise the
                // English name is used, even when it is blank.
                col.Item().Text(lead ? s.NameAr : s.NameEn).Bold().FontSize(font + 5).FontColor(accent);
                // The address follows the lead language and falls back to the English address when
                // the Arabic one is blank.
                var addr = lead && !string.IsNullOrWhiteSpace(s.AddressAr) ? s.AddressAr : s.AddressEn;
                if (ShowShop(bill, "Address") && !string.IsNullOrWhiteSpace(addr))
                    col.Item().Text(addr).FontSize(font - 0.5f).FontColor(Colors.Grey.Darken2);
                var contact = new List<string>();
                // Each contact field needs both its designer checkbox and a non-blank value. The
                // surviving fields are joined on one line.
                if (ShowShop(bill, "Phone") && !string.IsNullOrWhiteSpace(s.Phone)) contact.Add(s.Phone);
                if (ShowShop(bill, "Email") && !string.IsNullOrWhiteSpace(s.Email)) contact.Add(s.Email);
                if (contact.Count > 0) col.Item().Text(string.Join("   |   ", contact)).FontSize(font - 0.5f)
                    .FontColor(Colors.Grey.Darken2);
                var legal = new List<string>();
                // The Arabic VAT label needs both right-to-left and the Arabic language. Urdu gets
                // its own label, and every other language gets "VAT No.".
                if (ShowShop(bill, "Vat") && !string.IsNullOrWhiteSpace(s.Vat))
                    legal.Add((bill.RightToLeft && page.Language == BillLanguage.Arabic ? "الرقم الضريبي "
                        : page.Language == BillLanguage.Urdu ? "ٹیکس نمبر " : "VAT No. ") + s.Vat);
                // Unlike the VAT label, the Arabic registration label depends on the language
                // alone.
                if (ShowShop(bill, "Cr") && !string.IsNullOrWhiteSpace(s.Cr))
                    legal.Add((page.Language == BillLanguage.Arabic ? "السجل التجاري "
                        : page.Language == BillLanguage.Urdu ? "رجسٹریشن " : "C.R. ") + s.Cr);
                if (legal.Count > 0) col.Item().Text(string.Join("   |   ", legal)).FontSize(font - 0.5f).SemiBold();
            });
            // The right-hand block shows only on a bilingual bill.
            if (page.Language == BillLanguage.EnglishArabic && !string.IsNullOrWhiteSpace(s.NameAr))
                r.RelativeItem().AlignRight().Column(col =>
                {
                    // This column repeats the Arabic name right-aligned, next to the lead column.
                    col.Item().AlignRight().Text(s.NameAr).Bold().FontSize(font + 5).FontColor(accent);
                    if (ShowShop(bill, "Address") && !string.IsNullOrWhiteSpace(s.AddressAr))
                        col.Item().AlignRight().Text(s.AddressAr).FontSize(font - 0.5f)
                            .FontColor(Colors.Grey.Darken2);
                });
        });
    }

    /// <summary>The designer's shop-field checkboxes.</summary>
    static bool ShowShop(BillDocumentDto bill, string what) =>
        bill.ShopFields.Contains(what);

    /// <summary>Accent band with the bilingual sales/purchase title.</summary>
    static void TitleBar(IContainer c, BillDocumentDto bill, float font, string accent) =>
        c.Background(accent).PaddingVertical(6).PaddingHorizontal(10).Row(r =>
        {
            // Title2 is shown only when it is set and differs from Title, so a bill in a single
            // language gets one title.
            r.RelativeItem().Text(bill.Title).Bold().FontSize(font + 5).FontColor(Colors.White);
            if (!string.IsNullOrWhiteSpace(bill.Title2) && bill.Title2 != bill.Title)
                r.RelativeItem().AlignRight().Text(bill.Title2).Bold().FontSize(font + 5).FontColor(Colors.White);
        });

    static void InfoBoxes(IContainer c, BillDocumentDto bill, float font, string accent) =>
        c.Row(r =>
        {
            // The party box passes firstBold as true, so its first fact is enlarged. The
            // bill-details box passes false.
            r.RelativeItem().Element(x => FactBox(x, Both(bill.PartyHeading, bill.PartyHeading2), bill.PartyFacts,
                font, accent, true));
            // A fixed 10-point gutter between the two boxes.
            r.ConstantItem(10);
            var w = bill.Words;
            // Unlike W, this lookup falls back to "Bill details" rather than the key. A missing
            // "BillDetails2" gives null, and Both then returns the heading alone.
            r.RelativeItem().Element(x => FactBox(x, Both(w.GetValueOrDefault("BillDetails", "Bill details"),
                w.GetValueOrDefault("BillDetails2")), bill.BillFacts, font, accent, false));
        });

    static void FactBox(IContainer c, string heading, IReadOnlyList<BillFactDto> facts, float font, string accent,
        bool firstBold) =>
        c.Border(0.7f).BorderColor(Colors.Grey.Lighten1).Column(col =>
        {
            col.Item().Background(Colors.Grey.Lighten4).PaddingVertical(3).PaddingHorizontal(6)
                .Text(heading).SemiBold().FontSize(font).FontColor(accent);
            col.Item().PaddingHorizontal(6).PaddingVertical(4).Column(rows =>
            {
                rows.Spacing(1.5f);
                for (var i = 0; i < facts.Count; i++)
                {
                    var row = facts[i];
                    rows.Item().Row(r =>
                    {
                        // The fixed 86-point label column keeps values aligned. A second-language
                        // label goes on its own line under the first.
                        r.ConstantItem(86).Text(row.Label2 is null ? row.Label : row.Label + "\n" + row.Label2)
                            .FontSize(font - 1).FontColor(Colors.Grey.Darken2);
                        var val = r.RelativeItem().Text(row.Value);
                        // Only the first fact, and only when firstBold is set, is drawn semibold
                        // and one point larger.
                        if (i == 0 && firstBold) val.SemiBold().FontSize(font + 1);
                    });
                }
            });
        });

    static void FactGrid(IContainer c, IReadOnlyList<BillFactDto> facts, float font) =>
        c.Table(t =>
        {
            // fixed label width → every row starts at the same place, the label column does
            // not drift on longer or shorter labels, and the two pairs line up.
            t.ColumnsDefinition(d =>
            {
                // Two label/value pairs per table row. Cells fill left to right, so facts 1 and 2
                // share the first row, and an odd count leaves the last row half filled.
                d.ConstantColumn(110);
                d.RelativeColumn();
                d.ConstantColumn(110);
                d.RelativeColumn();
            });
            foreach (var row in facts)
            {
                // A second-language label is joined inline with " / " here, rather than on a new
                // line as in FactBox.
                t.Cell().PaddingVertical(1).Text(row.Label2 is null ? row.Label : row.Label + " / " + row.Label2)
                    .FontSize(font - 0.5f).FontColor(Colors.Grey.Darken2);
                t.Cell().PaddingVertical(1).Text(row.Value).SemiBold();
            }
        });

    static void Block(ColumnDescriptor col, string heading, string text, float font)
    {
        // A blank text skips the heading too, so callers can pass optional fields without checking
        // them.
        if (string.IsNullOrWhiteSpace(text)) return;
        col.Item().Column(c =>
        {
            c.Item().Text(heading).SemiBold().FontSize(font - 1).FontColor(Colors.Grey.Darken2);
            c.Item().Text(text).FontSize(font - 0.5f);
        });
    }

    static void SummaryBox(IContainer c, BillDocumentDto bill, float font, string accent,
        Func<string, string> w, Func<string, string> w2)
    {
        // Returns without drawing into the container when there are no lines.
        if (bill.SummaryLines.Count == 0) return;
        c.Border(0.7f).BorderColor(Colors.Grey.Lighten1).Column(col =>
        {
            col.Item().Background(Colors.Grey.Lighten4).PaddingVertical(3).PaddingHorizontal(6)
                .Text(Both(w("Summary"), w2("Summary"))).SemiBold().FontSize(font).FontColor(accent);
            for (var i = 0; i < bill.SummaryLines.Count; i++)
            {
                var line = bill.SummaryLines[i];
                // The last line is styled as the net total, whatever its label.
                var last = i == bill.SummaryLines.Count - 1;
                // Background comes before padding here, so the accent fills the whole row. Plain
                // lines get a hairline bottom border instead.
                var item = last
                    ? col.Item().Background(accent).PaddingVertical(4).PaddingHorizontal(6)
                    : col.Item().BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(2.5f).PaddingHorizontal(6);
                item.Row(r =>
                {
                    var lab = r.RelativeItem().Text(line.Label2 is null ? line.Label : line.Label + "  " + line.Label2);
                    // AutoItem takes the value's natural width and the label fills the rest, so
                    // long labels wrap rather than pushing the value.
                    var val = r.AutoItem().AlignRight().Text(line.Value);
                    if (last)
                    {
                        // The net line is the accent band: bigger, white on the accent colour, and
                        // the background reaches the row edges because it comes before the padding.
                        lab.Bold().FontColor(Colors.White);
                        val.Bold().FontColor(Colors.White).FontSize(font + 2);
                    }
                    else val.SemiBold();
                });
            }
        });
    }

    /// <summary>Number columns read right-aligned, text columns left.</summary>
    static bool Numeric(BillColumnKind k) => k is BillColumnKind.Quantity or BillColumnKind.Price
        or BillColumnKind.Money or BillColumnKind.Integer or BillColumnKind.Percent;

    /// <summary>
    /// Draws one item section: a heading, then one table per page-break segment, each with a
    /// repeating header row.
    /// </summary>
    static void Section(IContainer c, BillSectionDto section, BillPage page, float font, string accent)
    {
        // A section with no columns is skipped entirely, heading included.
        if (section.Columns.Count == 0) return;

        // A designer page-break forces the next row onto a fresh page.
        var segments = new List<List<BillRowDto>> { new() };
        foreach (var row in section.Rows)
        {
            // A new segment starts only when the current one already has rows. For example, rows
            // A, B(break) and C give [A] and [B, C]. A break on the first row, or two breaks in a
            // row, never yields an empty table. With no rows at all, one empty table with only its
            // header is drawn.
            if (row.PageBreakBefore && segments[^1].Count > 0) segments.Add(new());
            segments[^1].Add(row);
        }

        c.Column(col =>
        {
            // The heading stands alone above the first segment's table.
            col.Item().PaddingBottom(2).Text(Both(section.Title, section.Title2))
                .SemiBold().FontSize(font + 1).FontColor(accent);
            for (var part = 0; part < segments.Count; part++)
            {
                // A forced page break goes between segments. The heading stays above the first
                // segment only.
                if (part > 0) col.Item().PageBreak();
                var rows = segments[part];
        col.Item().Table(table =>
        {
            // Equal weights is the classic default; once a designer drags a column wider we
            // honour it proportionally instead of squashing everything back to even.
            table.ColumnsDefinition(d =>
            {
                // Widths below 0.2, zero and negatives included, are raised to 0.2 so a column
                // never collapses. For example, widths 1, 2 and 0 give weights 1, 2 and 0.2.
                foreach (var cl in section.Columns) d.RelativeColumn((float)Math.Max(0.2, cl.Width));
            });

            // Header repeats on every page when the bill spans more than one.
            table.Header(header =>
            {
                foreach (var cl in section.Columns)
                {
                    // Numeric columns right-align their header, matching their cells below.
                    var cell = header.Cell().Background(accent).PaddingVertical(3).PaddingHorizontal(3);
                    (Numeric(cl.Kind) ? cell.AlignRight() : cell).Column(x =>
                    {
                        x.Item().Text(cl.Header).SemiBold().FontSize(font - 0.5f).FontColor(Colors.White);
                        if (!string.IsNullOrWhiteSpace(cl.Header2) && cl.Header2 != cl.Header)
                            x.Item().Text(cl.Header2).FontSize(font - 1.5f).FontColor(Colors.White);
                    });
                }
            });

            // zebra is declared inside the table lambda, so striping restarts in each segment.
            var zebra = false;
            foreach (var row in rows)
                if (row.Type == BillRowType.Group)
                {
                    // Category headers stand alone on their own line.
                    table.Cell().ColumnSpan((uint)section.Columns.Count)
                        .Background(Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(4)
                        .Text(row.Label ?? "").Bold();
                    // Resetting after a group header makes the first row of every group unshaded.
                    zebra = false;
                }
                else
                {
                    // Grand totals and subtotals share the bold, spanned-label layout. Only their
                    // shade and top border weight differ.
                    var isTotals = row.Type is BillRowType.Total or BillRowType.Subtotal;
                    // Totals read as a shaded band with a hairline above; plain rows keep zebra/grid.
                    var bg = row.Type == BillRowType.Total ? Colors.Grey.Lighten2
                        : row.Type == BillRowType.Subtotal ? Colors.Grey.Lighten4
                        : page.Zebra && zebra ? "#F7F9FC" : Colors.White;
                    // Only plain rows flip the stripe, so a totals row does not shift the
                    // alternating pattern.
                    if (!isTotals) zebra = !zebra;

                    // Totals/tax widen the label over the empty money cells - "Net bill"
                    // shouldn't share one narrow tenth with a tax %.
                    var span = 0;
                    // Counts the leading empty cells, with entries past the end of row.Text
                    // counting as empty, and spans the label over them. For example, with 6
                    // columns and Text [null, null, null, null, "15%", "1,150"], span is 4. If the
                    // first cell has a value, span stays 0 and no label is drawn.
                    if (isTotals)
                    {
                        while (span < section.Columns.Count && (span >= row.Text.Count || row.Text[span] is null)) span++;
                        // When every cell is empty, the label spans one column and the remaining
                        // cells render empty.
                        if (span == section.Columns.Count) span = 1;
                    }

                    // When a spanned label is drawn, the index skips the columns it covers, so
                    // each row still emits exactly as many grid cells as the table has columns.
                    for (var i = 0; i < section.Columns.Count; i++)
                    {
                        var cl = section.Columns[i];
                        var spanHere = isTotals && i == 0 && span > 0;
                        // Column 0 of a spanning totals row shows the row label in place of its
                        // text value.
                        var value = spanHere ? row.Label : i < row.Text.Count ? row.Text[i] : null;
                        var cell = spanHere ? table.Cell().ColumnSpan((uint)span).Background(bg)
                            : table.Cell().Background(bg);
                        if (isTotals)
                            // A hairline above every totals row, heavier over the grand total.
                            cell = cell.BorderTop(row.Type == BillRowType.Total ? 1 : 0.5f)
                                .BorderColor(Colors.Grey.Darken1);
                        else if (page.GridLines)
                            cell = cell.BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2);
                        cell = cell.PaddingVertical(2).PaddingHorizontal(3);
                        // A spanning label stays left-aligned even when the first column is
                        // numeric. Null values render as empty text.
                        var t = (Numeric(cl.Kind) && !spanHere ? cell.AlignRight() : cell).Text(value ?? "");
                        if (isTotals) t.Bold();
                        // Skip the cells the label spans.
                        if (spanHere) i += span - 1;
                    }
                }
        });
            }
        });
    }

    /// <summary>Bytes QuestPDF cannot decode would throw inside Image() mid-layout, so they
    /// are dropped up front.</summary>
    static bool LogoOk(byte[] bytes)
    {
        // Any exception while decoding is caught and reported as an unusable logo.
        try { Image.FromBinaryData(bytes); return true; }
        catch { return false; }
    }

    /// <summary>"#RRGGBB" or null - a typo in the one accent setting must not take every
    /// render down.</summary>
    static string? ValidColor(string? hex) =>
        hex is { Length: 7 } && hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit) ? hex : null;
}
