/*
 * Builds a FastReport report for one invoice from a layout design and the invoice's data. Build
 * registers the line items as a table plus a one-row table, so that summary bands print exactly
 * once. It then fills a title band (header, title, info panels), a data band for the items with a
 * header repeated on each page, and the totals, payment blocks and notes. Those go either into
 * once-printed bands after the items or into the page footer on the last page. Each Build* helper
 * takes a top y and returns the y below what it drew, which threads the vertical layout through
 * the calls. Small helpers (Txt, Rtl, Shape, Picture) create the report objects, and text is
 * measured on a Graphics object shared under a lock.
 */
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using FastReport;
using FastReport.Data;
using FastReport.Utils;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Lays out an <see cref="InvoiceDesign"/> as a FastReport report for an <see cref="InvoiceDocument"/>:
/// style, border, fill, padding and alignment are set explicitly on every element.
/// </summary>
public static class InvoiceReportGenerator
{
    // ------------------------------------------------------------ metrics (px)
    private const float HeaderTop = 14f;
    /// <summary>
    /// Horizontal gap between the logo and the header text columns, and between the two text
    /// columns.
    /// </summary>
    private const float Gutter = 4f;
    /// <summary>
    /// Height of a one-line info row. TextHeight returns it for blank or single-line values, and
    /// BuildPanel uses it to decide whether a value is laid out as a single ellipsised line.
    /// </summary>
    private const float InfoRowHeight = 20f;
    /// <summary>
    /// Upper bound on the measured line count of an info value, so a long value cannot grow its
    /// panel without limit.
    /// </summary>
    private const int MaxInfoLines = 3;

    /// <summary>
    /// The data tables are registered before any band asks for them through GetDataSource. The
    /// layout runs from top to bottom: title band, items band, summary bands, and the page footer
    /// last.
    /// </summary>
    public static Report Build(InvoiceDesign design, InvoiceDocument doc)
    {
        // Each theme colour is parsed once here. Hex turns an unparsable value into black instead
        // of throwing.
        ThemeOptions t = design.Theme;
        Color accent = Hex(t.AccentColor), accentText = Hex(t.AccentTextColor),
              muted = Hex(t.MutedColor), border = Hex(t.BorderColor), text = Hex(t.TextColor);

        // The page footer prints "[TotalPages#]", and FastReport only knows the total page count
        // after a first pass. That is why double pass is switched on.
        Report report = new() { DoublePass = true };
        // The EvenRow style is registered under the same condition that later sets band.EvenStyle.
        // The style name the band refers to therefore exists only when it will be used.
        if (!string.IsNullOrWhiteSpace(t.EvenRowColor))
            report.Styles.Add(new global::FastReport.Style { Name = "EvenRow", Fill = new global::FastReport.SolidFill(Hex(t.EvenRowColor)) });

        // Columns with a blank key are dropped from the table, the item layout and the filler rows
        // alike. Every column that is laid out therefore has a data column behind it.
        List<ItemColumn> columns = design.Items.Columns.Where(static c => !string.IsNullOrWhiteSpace(c.Key)).ToList();

        DataTable lines = new("Lines");
        // Keys go through Ident so they work inside "[Lines.key]" expressions; for example "Unit
        // Price" becomes "Unit_Price". Duplicate keys share one data column.
        foreach (string key in columns.Select(static c => c.Key).Distinct())
            lines.Columns.Add(Ident(key), typeof(string));
        // Each row's values come from the same distinct key sequence, in the same order as the
        // columns added above, so each value lands in its own column. A key the row lacks becomes
        // an empty string.
        foreach (Dictionary<string, string> row in doc.Lines)
            lines.Rows.Add(columns.Select(static c => c.Key).Distinct()
                .Select(k => (object)(row.TryGetValue(k, out string? v) ? v : "")).ToArray());

        // A one-column, one-row table. A DataBand bound to it prints once, which is how the
        // totals, blocks and notes bands get placed after the line items.
        DataTable once = new("Once");
        once.Columns.Add("X", typeof(string));
        once.Rows.Add("");
        report.RegisterData(lines, "Lines");
        report.RegisterData(once, "Once");
        // Registered data sources are switched on, because a band bound to a disabled source
        // prints nothing.
        report.GetDataSource("Lines").Enabled = true;
        report.GetDataSource("Once").Enabled = true;

        PageOptions page = design.Page;
        // The page is fixed at A4 (210 × 297 mm); only the margins come from the design.
        ReportPage p = new()
        {
            Name = "Page1",
            PaperWidth = 210, PaperHeight = 297,
            LeftMargin = (float)page.MarginLeftMm, TopMargin = (float)page.MarginTopMm,
            RightMargin = (float)page.MarginRightMm, BottomMargin = (float)page.MarginBottomMm
        };
        report.Pages.Add(p);
        // The printable width in report pixels. For example, 10 mm margins on each side give 190
        // mm times Units.Millimeters.
        float width = (float)((210 - page.MarginLeftMm - page.MarginRightMm) * Units.Millimeters);

        // A QR code is drawn only when the design asks for one and the document carries a payload.
        // The later `doc.QrPayload!` uses depend on this check.
        bool showQr = design.Totals.ShowQr && doc.QrPayload is not null;
        // The size is clamped to 60–240 px, so a configured 300 becomes 240 and a configured 40
        // becomes 60.
        float qrSize = (float)Math.Clamp(design.Totals.QrSizePx, 60.0, 240.0);
        // A letterhead printed through might overlap a header-placed QR; beside-totals is always safe.
        QrPlacement qrPos = design.Totals.QrPosition == QrPlacement.Header && page.LetterheadMode
                          ? QrPlacement.BesideTotals : design.Totals.QrPosition;

        ReportTitleBand title = new() { Name = "ReportTitle1", Width = width };
        p.ReportTitle = title;

        // Running top of the next element in the title band.
        float y;
        if (page.LetterheadMode)
        {
            // In letterhead mode the top bar, the header text and the logo are skipped. Only blank
            // space of the configured height is reserved.
            y = (float)(page.LetterheadSpaceMm * Units.Millimeters);
        }
        else
        {
            if (design.Header.ShowTopBar)
                title.Objects.Add(Shape("barTop", 0, 0, width, 6, accent));
            if (showQr && qrPos == QrPlacement.Header)
            {
                // QR sits in the top right corner; the header text keeps clear of it.
                float clearLeft = width - qrSize - 8;
                // The reduced width is passed in as BuildHeader's width, so every text column
                // inside the header shrinks to fit.
                y = BuildHeader(title, design, doc, clearLeft, muted, text);
                title.Objects.Add(Picture("picQr", width - qrSize, HeaderTop, qrSize, qrSize, QrImage(doc.QrPayload!)));
                // The title starts below whichever is lower, the header text or the QR bottom
                // (HeaderTop + qrSize), plus an 8 px gap.
                y = Math.Max(y, HeaderTop + qrSize) + 8;
            }
            else
                y = BuildHeader(title, design, doc, width, muted, text) + 8;
        }

        // design.Title.HeightPx sets the title block's height in every style. The y advance after
        // the switch uses the same value.
        float titleHeight = (float)design.Title.HeightPx;
        switch (design.Title.Style)
        {
            case TitleStyle.Band:
                title.Objects.Add(Shape("barTitle", 0, y, width, titleHeight, accent));
                // The English title fills the left half, inset 12 px, on an accent band. The
                // Arabic title mirrors it in the right half, starting 7 px past the middle.
                title.Objects.Add(Txt("txtTitleEn", 12, y, width / 2 - 19, titleHeight, doc["TitleEn"],
                    Font(t.FontEn, 15, true), accentText, HorzAlign.Left, VertAlign.Center));
                if (doc.Bilingual)
                    title.Objects.Add(Rtl(Txt("txtTitleAr", width / 2 + 7, y, width / 2 - 19, titleHeight, doc["TitleAr"],
                        Font(t.FontAr, 16, true), accentText, Inverse(HorzAlign.Right), VertAlign.Center)));
                break;
            // This case applies only to bilingual documents with a non-blank Arabic title. Any
            // other Stacked document falls through to the default single-line title.
            case TitleStyle.Stacked when doc.Bilingual && !string.IsNullOrWhiteSpace(doc["TitleAr"]):
                // The Arabic line gets 55% of the height, rounded, and the English line gets the
                // rest. For example, a height of 40 gives 22 and 18.
                float arabicH = (float)Math.Round(titleHeight * 0.55);
                title.Objects.Add(Rtl(Txt("txtTitleAr", 0, y, width, arabicH, doc["TitleAr"],
                    Font(t.FontAr, 15, true), text, HorzAlign.Center, VertAlign.Bottom)));
                title.Objects.Add(Txt("txtTitleEn", 0, y + arabicH, width, titleHeight - arabicH, doc["TitleEn"],
                    Font(t.FontEn, 11, true), text, HorzAlign.Center, VertAlign.Top));
                break;
            default:
                // Only the Plain style joins the Arabic and English titles on one line. Every
                // other style that reaches this case shows just the English title.
                string combined = design.Title.Style == TitleStyle.Plain && doc.Bilingual && !string.IsNullOrWhiteSpace(doc["TitleAr"])
                    ? doc["TitleAr"] + "  ·  " + doc["TitleEn"] : doc["TitleEn"];
                title.Objects.Add(Txt("txtTitle", 0, y, width, titleHeight, combined,
                    Font(t.FontAr, 15, true), text, HorzAlign.Center, VertAlign.Center));
                break;
        }
        // A fixed 12 px gap follows the title block.
        y += titleHeight + 12;

        if (design.Info.Show)
            y = BuildInfo(title, design, doc, y, width, muted, border) + 12;

        // The title band is sized to end exactly at the running y, so it holds everything placed
        // above.
        title.Height = y;

        // -------------------------------------------------------------- line items
        ItemsTableOptions items = design.Items;
        // An empty items header colour falls back to the theme accent; the same holds for the
        // header text colour below.
        Color headFill = string.IsNullOrWhiteSpace(items.HeaderColor) ? accent : Hex(items.HeaderColor);
        Color headText = string.IsNullOrWhiteSpace(items.HeaderTextColor) ? accentText : Hex(items.HeaderTextColor);
        // The layout is materialised because it is walked twice: once for the item cells and once
        // for the filler row cells.
        List<(ItemColumn Column, float X, float Width)> layout = [.. LayoutColumns(columns, width)];

        // The item band repeats once per row of the Lines table. CanGrow lets a row grow when one
        // of its cells wraps.
        DataBand band = new()
        {
            Name = "LinesBand", Width = width, Height = (float)items.RowHeightPx, CanGrow = true,
            DataSource = report.GetDataSource("Lines")
        };
        if (!string.IsNullOrWhiteSpace(t.EvenRowColor))
            band.EvenStyle = "EvenRow";
        // A bilingual header stacks an 18 px English row over an 18 px Arabic row, giving 36 px. A
        // monolingual header is a single 22 px row.
        DataHeaderBand header = new()
        {
            Name = "LinesHeader", Width = width, Height = doc.Bilingual ? 36 : 22,
            RepeatOnEveryPage = true
        };
        band.Header = header;

        float emiSize = (float)items.FontSizePt;
        foreach ((ItemColumn c, float x, float w) in layout)
        {
            string key = Ident(c.Key);
            // The cell text is the expression "[Lines.key]", with the key cleaned by Ident to
            // match the data column name, and it is evaluated for each row.
            TextObject body = Txt("txtLine" + key, x, 0, w, band.Height, $"[Lines.{key}]",
                Font(c.ArabicFont ? t.FontAr : t.FontEn, emiSize, c.Bold), text,
                Align(c.Align), VertAlign.Center);
            // Txt creates every object with expressions off. Without switching them on here, the
            // cell would print the bracketed text literally.
            body.AllowExpressions = true;
            body.CanGrow = c.CanGrow;
            // In full-grid mode each cell is boxed on all sides; otherwise only a bottom rule
            // separates the rows.
            body.Border.Lines = items.FullGrid ? BorderLines.All : BorderLines.Bottom;
            body.Border.Color = border;
            body.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            band.Objects.Add(body);

            TextObject en = Txt("txtCol" + key + "En", x, 0, w, doc.Bilingual ? 18 : 22,
                c.HeaderEn, Font(t.FontEn, 8.5f, true), headText, Align(c.Align),
                doc.Bilingual ? VertAlign.Bottom : VertAlign.Center);
            en.Fill = new global::FastReport.SolidFill(headFill);
            en.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            if (items.FullGrid)
            {
                // In bilingual full-grid mode the English header cell leaves out its bottom
                // border, so it joins the Arabic cell below into one visual header cell.
                en.Border.Lines = doc.Bilingual ? BorderLines.All & ~BorderLines.Bottom : BorderLines.All;
                en.Border.Color = border;
            }
            header.Objects.Add(en);
            if (doc.Bilingual)
            {
                // The Arabic header row sits at y 18, under the English row. When the Arabic
                // header is empty, the English font is used.
                TextObject ar = Rtl(Txt("txtCol" + key + "Ar", x, 18, w, 18,
                    c.HeaderAr, Font(string.IsNullOrEmpty(c.HeaderAr) ? t.FontEn : t.FontAr, 7.5f, true), headText,
                    Inverse(Align(c.Align)), VertAlign.Top));
                ar.Fill = new global::FastReport.SolidFill(headFill);
                ar.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
                // Word wrap is off so the Arabic header stays on its single 18 px row.
                ar.WordWrap = false;
                if (items.FullGrid)
                {
                    ar.Border.Lines = BorderLines.All & ~BorderLines.Right;
                    ar.Border.Color = border;
                }
                header.Objects.Add(ar);
            }
        }

        p.Bands.Add(band);

        // Filling the page with blank rows leaves no room after the items, so in that case the
        // totals go into the page footer just as with PinToBottom.
        bool totalsPinned = design.Totals.PinToBottom || items.FillPage;

        if (items.FillPage)
        {
            // A zero-height footer whose only job is to carry the filler child band after the last
            // item.
            DataFooterBand footer = new() { Name = "LinesFooter", Width = width, Height = 0 };
            band.Footer = footer;
            // FillUnusedSpace makes FastReport repeat this row until the page is full. The blank
            // cells continue the items grid down to the footer.
            ChildBand filler = new()
            {
                Name = "LinesFiller", Width = width, Height = (float)items.RowHeightPx,
                FillUnusedSpace = true
            };
            foreach ((ItemColumn c, float x, float w) in layout)
            {
                TextObject o = Txt("txtFill" + Ident(c.Key), x, 0, w, filler.Height, "", Font(t.FontEn, emiSize, false),
                    text, HorzAlign.Left, VertAlign.Center);
                // Filler cells copy the items grid style, with bordered cells or bottom rules, so
                // the empty rows look like unused item rows.
                o.Border.Lines = items.FullGrid ? BorderLines.All & ~BorderLines.Right : BorderLines.Bottom;
                o.Border.Color = border;
                filler.Objects.Add(o);
            }
            footer.Child = filler;
        }

        FooterOptions footerOpt = design.Footer;
        // A QR placed below the totals is drawn by BuildBlocks, next to the bank details, not by
        // BuildTotals.
        bool qrBelowTotals = showQr && qrPos == QrPlacement.BelowTotals;

        // When the totals are not pinned, they flow right after the items as separate once-printed
        // bands, in the order summary, blocks, notes.
        if (!totalsPinned)
        {
            // Bound to the one-row Once source, so it prints exactly once after the line items.
            // CanShrink lets empty space collapse.
            DataBand summary = new()
            {
                Name = "SummaryBand", Width = width,
                CanGrow = true, CanShrink = true,
                DataSource = report.GetDataSource("Once")
            };
            // Drawing starts at y 14, and the band height is the returned bottom plus 10 px of
            // space.
            summary.Height = BuildTotals(summary, design, doc, width, 14, showQr && qrPos == QrPlacement.BesideTotals,
                                         qrSize, muted, border, accent, accentText) + 10;
            p.Bands.Add(summary);

            DataBand blocks = new()
            {
                Name = "BlocksBand", Width = width,
                CanGrow = true, CanShrink = true,
                DataSource = report.GetDataSource("Once")
            };
            // Drawing starts at y 4. A result still equal to 4 means nothing was drawn, and the
            // band is then left out entirely.
            float blocksH = BuildBlocks(blocks, design, doc, width, 4, qrBelowTotals, qrSize, muted, border);
            if (blocksH > 4)
            {
                blocks.Height = blocksH + 6;
                p.Bands.Add(blocks);
            }

            // The notes band is added only if it would show at least one non-blank text.
            if ((footerOpt.ShowNotes && !string.IsNullOrWhiteSpace(doc["Notes"])) ||
                (footerOpt.ShowFooterText && !string.IsNullOrWhiteSpace(doc["FooterText"])))
            {
                DataBand notes = new()
                {
                    Name = "NotesBand", Width = width, Height = 44,
                    CanGrow = true, CanShrink = true,
                    DataSource = report.GetDataSource("Once")
                };
                if (footerOpt.ShowNotes)
                {
                    // The notes sit at y 4 and the footer text at y 24, each 18 px high. CanGrow
                    // and CanShrink let the band adapt to the real text length.
                    TextObject noteText = Txt("txtNotes", 0, 4, width, 18, doc["Notes"],
                        Font(t.FontEn, 8.5f, false), muted, HorzAlign.Left, VertAlign.Top);
                    noteText.CanGrow = noteText.CanShrink = true;
                    notes.Objects.Add(noteText);
                }
                if (footerOpt.ShowFooterText)
                {
                    TextObject ft = Txt("txtFooter", 0, 24, width, 18, doc["FooterText"],
                        Font(t.FontAr, 9.5f, true), text, HorzAlign.Center, VertAlign.Top);
                    ft.CanGrow = ft.CanShrink = true;
                    notes.Objects.Add(ft);
                }
                p.Bands.Add(notes);
            }
        }

        // The bottom-line templates are resolved with Sub. A template whose placeholders all come
        // out blank yields "", which hides that line. The Arabic line is used only for bilingual
        // documents.
        string bottomEn = Sub(footerOpt.BottomLineEn, doc), bottomAr = doc.Bilingual ? Sub(footerOpt.BottomLineAr, doc) : "";
        bool hasBottomLine = !string.IsNullOrWhiteSpace(bottomEn) || !string.IsNullOrWhiteSpace(bottomAr);
        // A page footer is created only when something will go into it.
        if (totalsPinned || hasBottomLine || footerOpt.ShowSoftwareLine || footerOpt.ShowPageNumbers)
        {
            PageFooterBand footer = new() { Name = "PageFooter1", Width = width };
            float yy = 0;

            if (totalsPinned)
            {
                // The "continued" note sits at y 2. It is meant for pages that are not the last
                // one, where the tail content below is hidden.
                TextObject cont = Txt("txtContinued", 0, 2, width, 16,
                    doc.Bilingual ? "Continued on the next page  ·  يتبع في الصفحة التالية" : "Continued on the next page",
                    Font(t.FontAr, 8, true), muted, HorzAlign.Center, VertAlign.Top);
                // Leaving out LastPage and SinglePage keeps this note off the final page and off a
                // one-page invoice.
                cont.PrintOn = PrintOn.FirstPage | PrintOn.OddPages | PrintOn.EvenPages;
                footer.Objects.Add(cont);

                // Every object added from here on belongs to the tail content. Remembering this
                // index lets the loop below give exactly those objects the last-page flags.
                int tailStart = footer.Objects.Count;
                // The tail starts at y 8 and overlaps the "continued" note's area. The two carry
                // different PrintOn flags.
                yy = BuildTotals(footer, design, doc, width, 8, showQr && qrPos == QrPlacement.BesideTotals, qrSize, muted, border, accent, accentText);
                yy = BuildBlocks(footer, design, doc, width, yy + 6, qrBelowTotals, qrSize, muted, border);
                if (footerOpt.ShowNotes && !string.IsNullOrWhiteSpace(doc["Notes"]))
                {
                    footer.Objects.Add(Txt("txtNotes", 0, yy + 4, width, 30, doc["Notes"],
                        Font(t.FontEn, 8.5f, false), muted, HorzAlign.Left, VertAlign.Top));
                    yy += 36;
                }
                if (footerOpt.ShowFooterText && !string.IsNullOrWhiteSpace(doc["FooterText"]))
                {
                    footer.Objects.Add(Txt("txtFooter", 0, yy + 4, width, 18, doc["FooterText"],
                        Font(t.FontAr, 9.5f, true), text, HorzAlign.Center, VertAlign.Top));
                    yy += 24;
                }
                // The totals, blocks, notes and footer text are flagged to print only on the last
                // page or on a single-page report.
                foreach (ReportComponentBase tail in footer.Objects.OfType<ReportComponentBase>().Skip(tailStart))
                    tail.PrintOn = PrintOn.LastPage | PrintOn.SinglePage;
                // The 4 px gap is added after the tail. It is still counted in the footer height
                // on pages where the tail itself is hidden.
                yy += 4;
            }

            if (hasBottomLine)
            {
                // With both languages, each bottom line takes half the width with an 8 px gap in
                // the middle; a single language spans the full width.
                if (!string.IsNullOrWhiteSpace(bottomEn) && !string.IsNullOrWhiteSpace(bottomAr))
                {
                    footer.Objects.Add(Txt("txtBottomEn", 0, yy, width / 2 - 4, 16, bottomEn,
                        Font(t.FontEn, 8, false), text, HorzAlign.Center, VertAlign.Top));
                    footer.Objects.Add(Rtl(Txt("txtBottomAr", width / 2 + 4, yy, width / 2 - 4, 16, bottomAr,
                        Font(t.FontAr, 8, false), text, HorzAlign.Center, VertAlign.Top)));
                }
                else if (!string.IsNullOrWhiteSpace(bottomEn))
                    footer.Objects.Add(Txt("txtBottomEn", 0, yy, width, 16, bottomEn,
                        Font(t.FontEn, 8, false), text, HorzAlign.Center, VertAlign.Top));
                else
                    footer.Objects.Add(Rtl(Txt("txtBottomAr", 0, yy, width, 16, bottomAr,
                        Font(t.FontAr, 8, false), text, HorzAlign.Center, VertAlign.Top)));
                yy += 18;
            }

            // A 1 px rule sits just below the bottom lines. The software line and page number are
            // placed 6 px below the running y.
            footer.Objects.Add(Shape("barBottom", 0, yy + 2, width, 1, border));
            if (footerOpt.ShowSoftwareLine)
                footer.Objects.Add(Txt("txtSoftware", 0, yy + 6, 400, 16,
                    global::RetailPOS.Domain.Branding.AppBrand.SoftwareFooter,
                    Font(t.FontEn, 7.5f, false), muted, HorzAlign.Left, VertAlign.Top));
            if (footerOpt.ShowPageNumbers)
            {
                TextObject pageText = Txt("txtPage", width - 300, yy + 6, 300, 16, "Page [Page#] of [TotalPages#]",
                    Font(t.FontEn, 7.5f, false), muted, HorzAlign.Right, VertAlign.Top);
                // Switched on so that [Page#] and [TotalPages#] are evaluated; Txt leaves
                // expressions off by default.
                pageText.AllowExpressions = true;
                footer.Objects.Add(pageText);
            }
            // 26 px below the last content leaves room for the rule and the 16 px software and
            // page-number line.
            footer.Height = yy + 26;
            p.PageFooter = footer;
        }

        return report;
    }

    // ------------------------------------------------------------------ header
    /// <returns>The y where the title should start.</returns>
    private static float BuildHeader(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float width, Color muted, Color text)
    {
        HeaderOptions h = design.Header;
        ThemeOptions theme = design.Theme;
        float logoW = (float)h.LogoWidthPx, logoH = (float)h.LogoHeightPx;

        // Banner: a single image across the full width.
        if (h.Style == HeaderStyle.Banner)
        {
            // A banner from the design's base64 string takes priority. If that is missing or
            // unreadable, the document's logo is stretched across instead.
            byte[]? banner = Image(h.BannerImageBase64) ?? doc.Logo;
            float bannerH = (float)h.BannerHeightPx;
            if (banner is not null && banner.Length > 0)
                band.Objects.Add(Picture("picBanner", 0, HeaderTop, width, bannerH, banner));
            // The banner height is reserved even when no image was drawn, so the title's position
            // does not depend on whether the image exists.
            return HeaderTop + bannerH;
        }

        // Column geometry.
        float colW, colX, logoX, availW, rightX, rightW;
        // Logo on the left, with one or two text columns to its right. With width 718, a logo
        // width of 100 and two languages: availW 614, colX 104, colW 305, rightX 413, rightW 305.
        if (h.Style == HeaderStyle.LogoLeft)
        {
            logoX = 0;
            availW = width - logoW - Gutter;
            colX = logoW + Gutter;
            // Monolingual text takes all of the space beside the logo. rightW then becomes
            // −Gutter, but no Arabic text is placed because ar stays empty.
            colW = doc.Bilingual ? availW / 2 - 2 : availW;
            rightX = colX + colW + Gutter;
            rightW = availW - colW - Gutter;
        }
        else // logo centred between the two text columns
        {
            // The logo sits in the middle with equal text columns on each side. Width 718 and a
            // logo width of 100 give columns 305 wide, the logo at x 309 and the right column at x
            // 413.
            colW = rightW = (width - logoW) / 2 - Gutter;
            colX = 0;
            logoX = colW + Gutter;
            rightX = width - rightW;
        }

        bool centred = h.TextAlign == HeaderTextAlign.Centered;
        HorzAlign enAlign = centred ? HorzAlign.Center : HorzAlign.Left;
        // Centred mode centres both languages. Otherwise the Arabic column uses the inverted right
        // alignment that this class applies to all right-to-left text.
        HorzAlign arAlign = centred ? HorzAlign.Center : Inverse(HorzAlign.Right);

        // Without a logo, the header's bottom is decided by the text lines alone.
        float logoBottom = HeaderTop;
        byte[]? logoPng = doc.Logo;
        if (logoPng is not null && logoPng.Length > 0)
        {
            band.Objects.Add(Picture("picLogo", logoX, HeaderTop, logoW, logoH, logoPng));
            logoBottom = HeaderTop + logoH;
        }

        float y = HeaderTop;
        int lineIndex = 0;
        bool first = true;
        foreach (HeaderLine line in h.Lines)
        {
            lineIndex++;
            // Each line's template is resolved. A line made only of placeholders that come out
            // empty turns into "", and with SkipWhenEmpty set it is skipped below.
            string en = Sub(line.En, doc);
            string ar = doc.Bilingual ? Sub(line.Ar, doc) : "";
            // A skipped line uses up neither height nor the first-line styling. The lineIndex
            // still counts it, so object names stay unique.
            if (line.SkipWhenEmpty && string.IsNullOrWhiteSpace(en) && string.IsNullOrWhiteSpace(ar)) continue;

            float size = (float)line.SizePt;
            // Lines of 13 pt and above get 28 px. Multi-line lines get 15 px per line, so MaxLines
            // 3 gives 45. All other lines get 16 px.
            int enH = size >= 13 ? 28 : line.MaxLines > 1 ? 15 * line.MaxLines : 16;
            // The English and Arabic text objects are both created at arH height, but y moves on
            // by enH.
            int arH = size >= 13 ? 26 : enH;
            Color tint = line.Muted ? muted : text;

            // The first printed line can get its own colour and a band behind it.
            if (first)
            {
                // The first line that survives the skip takes the special colour and band,
                // whatever its position in the list.
                first = false;
                if (!string.IsNullOrWhiteSpace(h.FirstLineTextColor)) tint = Hex(h.FirstLineTextColor);
                // The coloured band is inserted at index 0 of the object list, so the text and
                // logo added to the band are drawn over it. It starts 2 px above the line and
                // spans the full width.
                if (!string.IsNullOrWhiteSpace(h.FirstLineBandColor))
                    band.Objects.Insert(0, Shape("barName", 0, y - 2, width, arH + 2, Hex(h.FirstLineBandColor)));
            }

            if (!string.IsNullOrWhiteSpace(en))
            {
                TextObject t = Txt($"txtHeadEn{lineIndex}", colX, y, colW, arH, en,
                    Font(theme.FontEn, size, line.Bold), tint, enAlign, VertAlign.Top);
                // Large or multi-line entries may grow past their initial height.
                t.CanGrow = line.MaxLines > 1 || size >= 13;
                band.Objects.Add(t);
            }
            if (!string.IsNullOrWhiteSpace(ar))
            {
                TextObject t = Rtl(Txt($"txtHeadAr{lineIndex}", rightX, y, rightW, arH, ar,
                    Font(theme.FontAr, size, line.Bold), tint, arAlign, VertAlign.Top));
                t.CanGrow = line.MaxLines > 1 || size >= 13;
                band.Objects.Add(t);
            }
            y += enH;
        }

        // The title starts below whichever is lower, the logo or the text lines.
        return Math.Max(logoBottom, y);
    }

    // ------------------------------------------------------------------- info
    private static float BuildInfo(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float y, float width, Color muted, Color border)
    {
        InfoOptions info = design.Info;
        InfoStyle style = info.Style;

        // Pills and Panels have their own layouts. Any other style falls through to the two-panel
        // layout after the switch.
        switch (style)
        {
            case InfoStyle.Pills:
                return BuildPills(band, design, doc, y, width, muted, border);
            case InfoStyle.Panels:
                float panelY = y;
                // The document panel spans the full width with two fields per row and is left out
                // when it has no fields.
                if (info.DocumentFields.Count > 0)
                {
                    float height = PanelHeight(info.DocumentFields, 2, true, false, width, design, doc);
                    BuildPanel(band, "Doc", 0, panelY, width, height, info.DocumentHeadingEn, info.DocumentHeadingAr,
                        info.DocumentFields, 2, true, false, design, doc, muted, border);
                    panelY += height + 8;
                }

                // The seller and party panels split the width evenly with an 18 px gap. For
                // example, width 718 gives 350 each.
                float half = (width - 18) / 2;
                float sellerH = PanelHeight(info.SellerFields, 1, true, false, half, design, doc);
                float partyH = PanelHeight(info.PartyFields, 1, true, true, half, design, doc);
                // Both panels use the taller of the two heights, so their boxes line up.
                float height2 = Math.Max(sellerH, partyH);
                // PartyFirst swaps the two panels between the left and right sides.
                float sellerX = info.PartyFirst ? width - half : 0;
                float partyX = info.PartyFirst ? 0 : width - half;
                BuildPanel(band, "Seller", sellerX, panelY, half, height2, info.SellerHeadingEn, info.SellerHeadingAr,
                    info.SellerFields, 1, true, false, design, doc, muted, border);
                // The party panel's headings come from the document, not from the design.
                BuildPanel(band, "Party", partyX, panelY, half, height2,
                    doc["PartyTitleEn"], doc["PartyTitleAr"],
                    info.PartyFields, 1, true, true, design, doc, muted, border);
                return panelY + height2;
        }

        // The default layout puts the document panel and the party panel side by side, each with
        // one field per row. The party labels follow ShowPartyLabels.
        float combinedHalf = (width - 18) / 2;
        float combinedHeight = Math.Max(
            PanelHeight(info.DocumentFields, 1, true, false, combinedHalf, design, doc),
            PanelHeight(info.PartyFields, 1, info.ShowPartyLabels, true, combinedHalf, design, doc));
        float docX = info.PartyFirst ? width - combinedHalf : 0;
        float partyXx = info.PartyFirst ? 0 : width - combinedHalf;
        BuildPanel(band, "Doc", docX, y, combinedHalf, combinedHeight, info.DocumentHeadingEn, info.DocumentHeadingAr,
            info.DocumentFields, 1, true, false, design, doc, muted, border);
        BuildPanel(band, "Party", partyXx, y, combinedHalf, combinedHeight, doc["PartyTitleEn"], doc["PartyTitleAr"],
            info.PartyFields, 1, info.ShowPartyLabels, true, design, doc, muted, border);
        return y + combinedHeight;
    }

    /// <summary>
    /// 24 px covers the 22 px heading strip plus 2 px. Without headings only 2 px of top space
    /// remain. BuildPanel uses the same value to offset its content, so the measured and drawn
    /// heights match.
    /// </summary>
    private static float HeadingHeight(InvoiceDesign design) => design.Info.ShowHeadings ? 24 : 2;

    private static float PanelHeight(IReadOnlyList<InfoField> fields, int columns, bool key, bool party,
        float width, InvoiceDesign design, InvoiceDocument doc)
    {
        // A panel's height is its heading allowance plus the sum of its row heights.
        return HeadingHeight(design) + RowHeights(fields, columns, key, party, width, design, doc).Sum();
    }

    private static float[] RowHeights(IReadOnlyList<InfoField> fields, int columns, bool key, bool party,
        float width, InvoiceDesign design, InvoiceDocument doc)
    {
        // One slot per row, using ceiling division. For example, 5 fields in 2 columns give 3
        // rows.
        float[] heights = new float[(fields.Count + columns - 1) / columns];
        float cell = CellWidth(width / columns, key);
        for (int i = 0; i < fields.Count; i++)
            heights[i / columns] = Math.Max(heights[i / columns], FieldHeight(fields[i], cell, key, party, design, doc));
        return heights;
    }

    private static float FieldHeight(InfoField field, float valueWidth, bool key, bool party,
        InvoiceDesign design, InvoiceDocument doc)
    {
        // Reference rows are a single row high whatever their content.
        if (field.Key == "ReferenceDisplay") return InfoRowHeight;

        return TextHeight(doc[field.Key], valueWidth, TextStyle(field, key, party, design).Font);
    }

    /// <summary>
    /// A keyed cell loses 180 px to its English and Arabic labels. An unkeyed cell loses only 16 px
    /// of inset.
    /// </summary>
    private static float CellWidth(float fullWidth, bool key) => key ? fullWidth - 180 : fullWidth - 16;

    private static float TextHeight(string? value, float width, Font font)
    {
        // Blank values and non-positive widths count as one row.
        if (string.IsNullOrWhiteSpace(value) || width <= 0) return InfoRowHeight;

        // Measure is one Graphics object shared by every build. The lock serialises access to it,
        // and the nested lock in LineHeight is re-entered on the same thread.
        lock (Measure)
        {
            float lineH = LineHeight(font);
            // The 10000 px height leaves the height effectively unlimited, so only the width
            // decides the wrapping. 4 px are taken off for padding, and the width is kept at 1 or
            // more.
            Measure.MeasureString(value, font, new SizeF(Math.Max(1, width - 4), 10000), StringFormat.GenericDefault,
                out _, out int lines);
            lines = Math.Clamp(lines, 1, MaxInfoLines);
            // One line keeps the 20 px row; more lines use the font's line height plus 6. For
            // example, a 14 px line height with 2 lines gives 34, and 5 measured lines count as 3.
            return lines == 1 ? InfoRowHeight : (float)Math.Ceiling(lines * lineH + 6);
        }
    }

    private static float LineHeight(Font font)
    {
        // GetHeight measures against the same shared Graphics object, so it takes the same lock.
        lock (Measure) return font.GetHeight(Measure);
    }

    /// <summary>
    /// This decides the font for both measuring and drawing a value, so the heights computed by
    /// PanelHeight match what BuildPanel draws.
    /// </summary>
    private static (Font Font, Color Color) TextStyle(InfoField field, bool key, bool party, InvoiceDesign design)
    {
        ThemeOptions theme = design.Theme;
        Color text = Hex(theme.TextColor);
        if (party)
        {
            // The party name is bold in the Arabic font, 9 pt in keyed panels and 10 pt otherwise.
            if (field.Key == "PartyName")
                return (Font(theme.FontAr, key ? 9 : 10, true), text);
            if (field.Key == "PartyAddress")
                return (Font(theme.FontAr, 8.5f, false), text);

            return (Font(theme.FontEn, field.Key == "PartyVat" ? 9 : 8.5f, false), text);
        }

        // Reference values are smaller and not bold; every other non-party value is bold 9 pt.
        bool reference = field.Key == "ReferenceDisplay";
        return (Font(theme.FontEn, reference ? 7.5f : 9, !reference), text);
    }

    // ---------------------------------------------------------- bilingual pills

    private static float BuildPills(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float y, float width, Color muted, Color border)
    {
        ThemeOptions theme = design.Theme;

        Color text = Hex(theme.TextColor);
        Color panel = Hex(theme.PanelColor);

        float bottom = y;
        int id = 0;

        // Document fields use the configured pills per row. Party fields below are always laid out
        // two per row.
        bottom = Section(design.Info.DocumentFields, design.Info.PillsPerRow, bottom);
        if (design.Info.PartyFields.Count > 0)
        {
            // The 6 px gap is added only when the document section actually drew pills.
            if (bottom > y) bottom += 6;
            bottom = Section(design.Info.PartyFields, 2, bottom);
        }

        return bottom;

        // A local function that shares width, id and the colours with its caller. id keeps
        // counting across both sections, so object names stay unique.
        float Section(IReadOnlyList<InfoField> fields, int perRow, float top)
        {
            if (fields.Count == 0) return top;
            // Clamped to between 1 and 6 per row. The pill width then splits the width after the 6
            // px gaps; for example, width 718 and 3 per row give about 235.3.
            perRow = Math.Clamp(perRow, 1, 6);
            float gap = 6;
            float pillWidth = (width - gap * (perRow - 1)) / perRow;
            // Each pill is 36 px high on a 42 px row pitch, which leaves 6 px between rows.
            float rowH = 42;
            float py = top;

            for (int i = 0; i < fields.Count; i++)
            {
                id++;
                // Fields fill left to right and wrap every perRow pills. Field 4 of 3 per row
                // starts row 2 at x 0.
                float x = i % perRow * (pillWidth + gap);
                py = top + i / perRow * rowH;
                InfoField field = fields[i];

                ShapeObject pill = new()
                {
                    Name = $"pill{id}", Bounds = new RectangleF(x, py, pillWidth, 36),
                    Shape = ShapeKind.RoundRectangle, Curve = 4,
                    Fill = new global::FastReport.SolidFill(panel)
                };
                pill.Border.Color = border;
                band.Objects.Add(pill);

                (string labelEn, string labelAr) = InvoiceFieldCatalog.DefaultLabel(field.Key, doc);
                // A design label overrides the catalogue default. The English label takes the left
                // half of the pill's top strip and the Arabic label the right half.
                band.Objects.Add(SingleLine(Txt($"txtPillEn{id}", x + 8, py + 2, pillWidth / 2 - 8, 14, field.LabelEn ?? labelEn,
                    Font(theme.FontEn, 7, false), muted, HorzAlign.Left, VertAlign.Top)));
                if (doc.Bilingual)
                    band.Objects.Add(SingleLine(Rtl(Txt($"txtPillAr{id}", x + pillWidth / 2, py + 2, pillWidth / 2 - 8, 14, field.LabelAr ?? labelAr,
                        Font(theme.FontAr, 7, false), muted, Inverse(HorzAlign.Right), VertAlign.Top))));

                band.Objects.Add(SingleLine(Txt($"txtPillValue{id}", x + 6, py + 15, pillWidth - 12, 19, doc[field.Key],
                    Font(field.Key == "PartyName" ? theme.FontAr : theme.FontEn, field.Key == "ReferenceDisplay" ? 7.5f : 9, true),
                    text, HorzAlign.Center, VertAlign.Center)));
            }

            // The bottom of the last pill, not the end of its 42 px row slot.
            return py + 36;
        }
    }

    private static void BuildPanel(ReportTitleBand band, string id, float x, float y, float width, float height,
        string en, string ar, IReadOnlyList<InfoField> fields, int columns, bool key, bool party,
        InvoiceDesign design, InvoiceDocument doc, Color muted, Color border)
    {
        ThemeOptions theme = design.Theme;
        Color text = Hex(theme.TextColor);
        Color panel = Hex(theme.PanelColor);

        // An outlined box around the whole panel. Its height comes from the caller, so panels
        // placed side by side match.
        band.Objects.Add(Box($"box{id}", x, y, width, height, border));

        if (design.Info.ShowHeadings)
        {
            // The two leading spaces indent the English heading inside its filled strip. The
            // Arabic heading takes the right 150 px of the same strip.
            TextObject head = Txt($"txt{id}HeadEn", x, y, width, 22, "  " + en, Font(theme.FontEn, 9, true), text, HorzAlign.Left, VertAlign.Center);
            head.Fill = new global::FastReport.SolidFill(panel);
            band.Objects.Add(head);
            if (doc.Bilingual)
                band.Objects.Add(Rtl(Txt($"txt{id}HeadAr", x + width - 150, y, 144, 22, ar,
                    Font(theme.FontAr, 9, true), text, Inverse(HorzAlign.Right), VertAlign.Center)));
        }

        float contentY = y + HeadingHeight(design);

        float cellW = width / columns;
        float cell = CellWidth(cellW, key);
        // Row heights are computed from the same inputs PanelHeight used, so the rows fill the box
        // exactly.
        float[] rowHeights = RowHeights(fields, columns, key, party, width, design, doc);
        float rowY = contentY;
        for (int i = 0; i < fields.Count; i++)
        {
            InfoField field = fields[i];
            int row = i / columns;
            float rowH = rowHeights[row];
            // On the first field of each new row, y moves on by the height of the previous row.
            if (i > 0 && i % columns == 0) rowY += rowHeights[row - 1];
            float cellX = x + (i % columns) * cellW;
            int uniqueId = i + 1;
            // A horizontal rule is drawn under every row except the last, whose bottom is the box
            // edge.
            if (design.Info.RowLines && i % columns == 0 && row < rowHeights.Length - 1)
                band.Objects.Add(Line($"ln{id}{row}", x, rowY + rowH, width, 0, border));
            // Vertical separators go before each cell that is not the first in its row.
            if (design.Info.RowLines && columns > 1 && i % columns > 0)
                band.Objects.Add(Line($"ln{id}V{i}", cellX, rowY, 0, rowH, border));

            (Font font, Color color) style = TextStyle(field, key, party, design);
            Font valueFont = style.font;
            Color valueColor = style.color;
            // In the party panel only the name and VAT number keep the full text colour; other
            // party values are muted.
            if (party && field.Key is not ("PartyName" or "PartyVat")) valueColor = muted;
            float valueHeight = FieldHeight(field, cell, key, party, design, doc);
            // Values that fit one row become ellipsised single lines. Taller values wrap within
            // their measured height.
            TextObject val = valueHeight <= InfoRowHeight ?
                SingleLine(Txt($"txt{id}Value{uniqueId}", cellX + (key ? 94 : 8), rowY, cell, InfoRowHeight, doc[field.Key],
                    valueFont, valueColor, HorzAlign.Left, key || field.Key != "PartyAddress" ? VertAlign.Center : VertAlign.Top)) :
                Txt($"txt{id}Value{uniqueId}", cellX + (key ? 94 : 8), rowY, cell, valueHeight, doc[field.Key],
                    valueFont, valueColor, HorzAlign.Left, VertAlign.Top,
                    (2, (int)Math.Max(0, (InfoRowHeight - LineHeight(valueFont)) / 2), 2, 0));
            val.Trimming = StringTrimming.EllipsisCharacter;
            band.Objects.Add(val);

            if (key)
            {
                (string labelEn, string labelAr) = InvoiceFieldCatalog.DefaultLabel(field.Key, doc);
                // The English label takes 86 px at the cell's left, and the value starts at +94.
                // The Arabic label takes 80 px ending 6 px short of the cell's right edge.
                band.Objects.Add(SingleLine(Txt($"txt{id}LabelEn{uniqueId}", cellX + 8, rowY, 86, InfoRowHeight, field.LabelEn ?? labelEn,
                    Font(theme.FontEn, 8.5f, false), muted, HorzAlign.Left, VertAlign.Center)));
                if (doc.Bilingual)
                    band.Objects.Add(SingleLine(Rtl(Txt($"txt{id}LabelAr{uniqueId}", cellX + cellW - 86, rowY, 80, InfoRowHeight, field.LabelAr ?? labelAr,
                        Font(theme.FontAr, 8.5f, false), muted, Inverse(HorzAlign.Right), VertAlign.Center))));
            }
        }
    }

    // ---------------------------------------------------------------- totals

    private static float BuildTotals(FastReport.BandBase band, InvoiceDesign design, InvoiceDocument doc,
        float width, float y, bool qrBesideRows, float qrSize, Color muted, Color border, Color accent,
        Color accentText)
    {
        ThemeOptions t = design.Theme;
        TotalsOptions tot = design.Totals;
        Color text = Hex(t.TextColor);

        bool grid = tot.Style == TotalsStyle.Grid;
        // Amounts in words beside the rows need the grid style, the option switched on and a
        // bilingual document.
        bool onRows = grid && tot.WordsBesideRows && doc.Bilingual;

        float block = y;
        if (qrBesideRows)
        {
            // The QR sits at the left edge starting at y. When words run beside the rows, its
            // captions are left out because the words take that space.
            band.Objects.Add(Picture("picQr", 0, y, qrSize, qrSize, QrImage(doc.QrPayload!)));
            if (!onRows)
            {
                float txt = qrSize + 10;
                if (doc.Bilingual)
                    band.Objects.Add(Rtl(Txt("txtQrAr", txt, y + 26, 230, 18, tot.QrCaptionAr, Font(t.FontAr, 8.5f, true), text,
                        Inverse(HorzAlign.Left), VertAlign.Top)));
                band.Objects.Add(Txt("txtQrEn", txt, y + 44, 230, 18, tot.QrCaptionEn, Font(t.FontEn, 8.5f, false), text,
                    HorzAlign.Left, VertAlign.Top));
                if (tot.ShowComplianceStatus && !string.IsNullOrWhiteSpace(doc["ZatcaStatusLine"]))
                {
                    TextObject status = Txt("txtZatcaStatus", txt, y + 66, 260, 48, doc["ZatcaStatusLine"],
                        Font(t.FontEn, 7.5f, false), muted, HorzAlign.Left, VertAlign.Top);
                    status.CanGrow = true;
                    band.Objects.Add(status);
                }
            }
            // block marks the QR bottom, so the result is never shorter than the QR.
            block = y + qrSize;
        }

        // With the totals hidden, only the QR, if any, sets the height.
        if (!tot.Show) return block;

        // Nothing configured means every row the document computed.
        List<InvoiceTotalRow> rows = tot.Rows.Count == 0
            ? doc.Totals
            : tot.Rows.Select(d => doc.Totals.FirstOrDefault(row => row.Key == d)).Where(r => r is not null).Select(r => r!).ToList();
        // A configured key with no matching document row is skipped, and the configured order is
        // kept.
        float ty = y;
        if (grid)
        {
            // The value column is 110 px at the right edge, with a 200 px label column before it.
            // Width 718 gives valueX 608 and labelX 408.
            float valueX = width - 110, labelX = valueX - 200;
            // The words column starts after the QR plus 10 px when the QR sits beside the rows,
            // and at 0 otherwise.
            float wordsX = qrBesideRows ? qrSize + 10 : 0;
            // A blank currency code falls back to "SAR" for the Arabic words.
            string currency = string.IsNullOrWhiteSpace(doc["CurrencyCode"]) ? "SAR" : doc["CurrencyCode"];
            int id = 0;
            foreach (InvoiceTotalRow r in rows)
            {
                id++;
                bool grand = r.IsGrand;
                Color rowFill = grand ? Hex(t.PanelColor) : Color.Transparent;

                TextObject label = Txt($"txtT{id}En", labelX, ty, 200, 22, r.LabelEn,
                    Font(t.FontEn, 8.5f, grand), text, HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0), false);
                label.Border.Lines = BorderLines.All;
                label.Border.Color = border;
                if (grand) label.Fill = new global::FastReport.SolidFill(rowFill);
                band.Objects.Add(label);

                // The Arabic label is drawn over the right half of the English label cell, so both
                // share one bordered cell.
                if (doc.Bilingual)
                    band.Objects.Add(Rtl(Txt($"txtT{id}Ar", labelX + 100, ty, 100, 22, r.LabelAr,
                        Font(t.FontAr, 8, grand), text, Inverse(HorzAlign.Right), VertAlign.Center, (2, 0, 6, 0), false)));

                TextObject value = Txt($"txtT{id}Value", valueX, ty, 110, 22, r.Value,
                    Font(t.FontEn, 9, true), text, HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false);
                value.Border.Lines = BorderLines.All;
                value.Border.Color = border;
                if (grand) value.Fill = new global::FastReport.SolidFill(rowFill);
                band.Objects.Add(value);

                // The amount in Arabic words, spanning the rest of the row.
                if (onRows && labelX - wordsX > 60)
                {
                    // Rows without a numeric amount get an empty words cell, so the grid borders
                    // continue.
                    string words = r.Amount is { } n ? AmountInWords.Arabic(n, currency) : "";
                    // The words cell is drawn only when at least 60 px remain between the words
                    // column and the labels. For example, width 718 with a 120 px QR leaves 278.
                    TextObject we = SingleLine(Rtl(Txt($"txtT{id}Words", wordsX, ty, labelX - wordsX, 22, words,
                        Font(t.FontAr, 7.5f, false), muted, Inverse(HorzAlign.Right), VertAlign.Center, (4, 0, 4, 0))));
                    we.Border.Lines = BorderLines.All;
                    we.Border.Color = border;
                    band.Objects.Add(we);
                }
                ty += 22;
            }
        }
        else
        {
            // The totals take a 320 px block at the right, made of English label 100, Arabic label
            // 100 and value 120. labelW is where that block starts.
            float labelW = width - 200 - 120;
            bool gap = false;
            int totalId = 0;
            foreach (InvoiceTotalRow r in rows)
            {
                totalId++;
                if (r.IsGrand)
                {
                    // A grand row gets 4 px above it unless it is the first row, and a 4 px gap
                    // after it if a normal row follows.
                    if (totalId > 1) ty += 4;
                    // The accent bar is drawn first and the filled texts over it in the same
                    // colour, so the grand row reads as one solid strip.
                    band.Objects.Add(Shape("barGrand", labelW, ty, 320, 28, accent));
                    band.Objects.Add(Filled(Txt("txtGrandEn", labelW, ty, 100, 28, r.LabelEn, Font(t.FontEn, 11, true), accentText,
                        HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0)), accent));
                    if (doc.Bilingual)
                        band.Objects.Add(Filled(Rtl(Txt("txtGrandAr", labelW + 100, ty, 100, 28, r.LabelAr, Font(t.FontAr, 10, true), accentText,
                            Inverse(HorzAlign.Right), VertAlign.Center, wrap: false)), accent));
                    band.Objects.Add(Filled(Txt("txtGrandValue", labelW + 200, ty, 120, 28, r.Value, Font(t.FontEn, 11, true), accentText,
                        HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false), accent));
                    ty += 28;
                    gap = true;
                }
                else
                {
                    if (gap)
                    {
                        ty += 4;
                        gap = false;
                    }

                    band.Objects.Add(Underline(Txt($"txtT{totalId}En", labelW, ty, 100, 22, r.LabelEn, Font(t.FontEn, 9, false), muted,
                        HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0)), border));
                    if (doc.Bilingual)
                        band.Objects.Add(Underline(Rtl(Txt($"txtT{totalId}Ar", labelW + 100, ty, 100, 22, r.LabelAr, Font(t.FontAr, 8, false), muted,
                            Inverse(HorzAlign.Right), VertAlign.Center, wrap: false)), border));
                    band.Objects.Add(Underline(Txt($"txtT{totalId}Value", labelW + 200, ty, 120, 22, r.Value, Font(t.FontEn, 9, true), text,
                        HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false), border));
                    ty += 22;
                }
            }
        }
        // The words lines must start below the QR even when there are only a few total rows.
        ty = Math.Max(ty, block);

        string wordsAr = doc["AmountInWordsAr"], wordsEn = doc["AmountInWordsEn"];
        // Each words line needs its option choice and non-blank text, and Arabic also needs a
        // bilingual document. Both takes both lines.
        bool useAr = tot.AmountInWords is WordsLine.Arabic or WordsLine.Both && doc.Bilingual && !string.IsNullOrWhiteSpace(wordsAr);
        bool useEn = tot.AmountInWords is WordsLine.English or WordsLine.Both && !string.IsNullOrWhiteSpace(wordsEn);

        if (useAr || useEn)
        {
            // The words lines are full-width bordered strips, 20 px each, below the totals.
            ty += 6;
            if (useAr)
            {
                TextObject ar = Rtl(Txt("txtWordsAr", 0, ty, width, 20, "المبلغ كتابةً: " + wordsAr, Font(t.FontAr, 9, true), text,
                    Inverse(HorzAlign.Right), VertAlign.Center, (6, 0, 6, 0)));
                ar.Border.Lines = BorderLines.All;
                ar.Border.Color = border;
                band.Objects.Add(ar);
                ty += 20;
            }
            if (useEn)
            {
                TextObject en = Txt("txtWordsEn", 0, ty, width, 20, "Amount in words: " + wordsEn, Font(t.FontEn, 8.5f, true), text,
                    HorzAlign.Left, VertAlign.Center, (6, 0, 6, 0));
                en.Border.Lines = BorderLines.All;
                en.Border.Color = border;
                band.Objects.Add(en);
                ty += 20;
            }
        }
        return ty;
    }

    // ------------------------------------------------------------ payment, notes, signatures

    private static float BuildBlocks(FastReport.BandBase band, InvoiceDesign design, InvoiceDocument doc,
        float width, float y, bool qrBelow, float qrSize, Color muted, Color border)
    {
        ThemeOptions t = design.Theme;
        FooterOptions f = design.Footer;
        Color text = Hex(t.TextColor);
        float block = y;

        // With the QR below the totals, the bank details sit beside it.
        if (qrBelow)
        {
            // The QR sits at the left, and the bank details start 12 px to its right.
            band.Objects.Add(Picture("picQr", 0, block, qrSize, qrSize, QrImage(doc.QrPayload!)));
            float bankY = Block("Bank", f.BankDetailsEn, f.BankDetailsAr, qrSize + 12, block, 8.5f, text);
            // The next block starts 8 px below the taller of the QR and the bank text.
            block = Math.Max(block + qrSize, bankY) + 8;
        }
        else
        {
            float bankY = Block("Bank", f.BankDetailsEn, f.BankDetailsAr, 0, block, 8.5f, text);
            // The 8 px gap is added only if the bank block drew something; the terms follow the
            // same rule.
            if (bankY > block) block = bankY + 8;
        }

        float termsY = Block("Terms", f.TermsEn, f.TermsAr, 0, block, 8, muted);
        if (termsY > block) block = termsY + 8;

        // Extra image
        byte[]? extra = Image(f.ExtraImageBase64);
        // A missing or unreadable image adds nothing. Otherwise the image is centred at the
        // configured size.
        if (extra is not null)
        {
            float w = (float)f.ExtraImageWidthPx, h = (float)f.ExtraImageHeightPx;
            band.Objects.Add(Picture("picExtra", (width - w) / 2, block, w, h, extra));
            block += h + 8;
        }

        // Signature slots
        List<SignatureSlot> signatures = f.Signatures.Where(s => !string.IsNullOrWhiteSpace(s.En) || !string.IsNullOrWhiteSpace(s.Ar)).ToList();
        // Slots with neither an English nor an Arabic label are dropped before the width is
        // divided.
        if (signatures.Count > 0)
        {
            // Each slot gets an equal column. The signing line is inset 20 px on each side at +34,
            // with the caption under it at +37.
            float colW = width / signatures.Count;
            for (int i = 0; i < signatures.Count; i++)
            {
                float x = i * colW;
                band.Objects.Add(Shape($"barSign{i + 1}", x + 20, block + 34, colW - 40, 1, border));
                // Bilingual slots show "En / Ar", or only the Arabic when the English is blank.
                // Monolingual slots show the English.
                string sign = doc.Bilingual && !string.IsNullOrWhiteSpace(signatures[i].Ar)
                    ? (string.IsNullOrWhiteSpace(signatures[i].En) ? signatures[i].Ar : signatures[i].En + "  /  " + signatures[i].Ar)
                    : signatures[i].En;
                band.Objects.Add(Txt($"txtSign{i + 1}", x, block + 37, colW, 16, sign,
                    Font(t.FontAr, 8.5f, true), text, HorzAlign.Center, VertAlign.Top));
            }
            // A fixed 58 px covers the signing space, the line and the caption.
            block += 58;
        }

        if (f.ShowComputerGenerated)
        {
            // Block's return value is ignored here, and a fixed 18 px is reserved for this one
            // short line.
            Block("Generated", "This is a computer generated invoice and needs no signature.",
                "هذه فاتورة صادرة إلكترونياً ولا تحتاج إلى توقيع.", 0, block, 7.5f, muted);
            block += 18;
        }

        if (f.ShowPrintedAt)
        {
            string printed = doc["PrintedAt"];
            // Without a PrintedAt value, the local clock at build time is printed.
            if (string.IsNullOrWhiteSpace(printed)) printed = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Block("Printed", "Printed: " + printed, "تاريخ الطباعة: " + printed, 0, block, 7.5f, muted);
            block += 18;
        }

        return block;

        // A local function that draws one English/Arabic pair and returns its bottom, or returns
        // top unchanged if both texts are blank.
        float Block(string id, string? en, string? ar, float x, float top, float size, Color tint)
        {
            // Arabic text is dropped for monolingual documents, so only English can appear.
            ar = doc.Bilingual ? ar ?? "" : "";
            en ??= "";
            if (string.IsNullOrWhiteSpace(en) && string.IsNullOrWhiteSpace(ar)) return top;

            float w = width - x;
            bool both = !string.IsNullOrWhiteSpace(en) && !string.IsNullOrWhiteSpace(ar);
            float half = both ? w / 2 - 6 : w;
            // The height comes from the longer of the two estimates. For example, 3 lines at 8 pt
            // give 3 × 14 + 4 = 46.
            float height = Math.Max(EstimateLines(en, half, size), EstimateLines(ar, half, size)) * (size + 6) + 4;

            if (!string.IsNullOrWhiteSpace(en))
                band.Objects.Add(Txt($"txt{id}En", x, top, both ? w / 2 - 6 : w, height, en, Font(t.FontEn, size), tint, HorzAlign.Left, VertAlign.Top));
            if (!string.IsNullOrWhiteSpace(ar))
                band.Objects.Add(Rtl(Txt($"txt{id}Ar", both ? x + w / 2 + 6 : x, top, both ? w / 2 - 6 : w, height, ar,
                    Font(t.FontAr, size), tint, Inverse(HorzAlign.Right), VertAlign.Top)));

            return top + height;
        }
    }

    /// <summary>
    /// Estimates wrapped lines from character counts, not by measuring. Returns 0 for blank text.
    /// </summary>
    private static int EstimateLines(string text, float width, float size)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // The characters per line assume an average glyph width of 0.75 × the size, with at least
        // 10 characters per line. Width 300 at 8 pt gives 50.
        int perLine = Math.Max(10, (int)(width / (size * 0.75f)));
        // Each hard line wraps on its own. With 50 per line, a 120-character line counts 3 and an
        // empty line counts 1.
        return text.Replace("\r\n", "\n").Split('\n').Sum(line => Math.Max(1, (line.Length + perLine - 1) / perLine));
    }

    /// <summary>
    /// Splits the width in proportion to the column weights, each weight being at least 1. Weights
    /// 2, 1, 1 over 400 px give 200, 100, 100.
    /// </summary>
    private static IEnumerable<(ItemColumn Column, float X, float Width)> LayoutColumns(List<ItemColumn> columns, float width)
    {
        double total = columns.Sum(static c => Math.Max(1d, c.Width));
        float x = 0;
        for (int i = 0; i < columns.Count; i++)
        {
            // The last column takes whatever width is left, so rounding never leaves a gap or
            // overflow at the right edge.
            float w = i == columns.Count - 1 ? width - x : (float)(Math.Max(1d, columns[i].Width) / total * width);
            yield return (columns[i], x, w);
            x += w;
        }
    }

    // --------------------------------------------------------------- primitives

    private static string Sub(string? value, InvoiceDocument doc)
    {
        // Replaces {Key} placeholders with document values. A template with placeholders that all
        // resolve blank returns "", so "VAT: {Vat}" with a blank Vat disappears.
        if (string.IsNullOrEmpty(value)) return "";
        bool any = false, present = false;
        string result = Placeholder.Replace(value, match =>
        {
            any = true;
            string v = doc[match.Groups[1].Value];
            if (!string.IsNullOrWhiteSpace(v)) present = true;
            return v;
        });
        // Text without placeholders is returned as it is.
        return any && !present ? "" : result;
    }

    /// <summary>
    /// Builds every text object. Expressions are off by default, so document text containing square
    /// brackets prints literally; callers switch them on where they are needed.
    /// </summary>
    private static TextObject Txt(string name, float x, float y, float w, float h, string? text,
        Font font, Color color, HorzAlign align, VertAlign vAlign, (int Left, int Top, int Right, int Bottom)? pad = null, bool wrap = true)
    {
        TextObject t = new()
        {
            Name = name,
            Bounds = new RectangleF(x, y, w, h),
            Text = text ?? "",
            Font = font,
            TextColor = color,
            HorzAlign = align,
            VertAlign = vAlign,
            WordWrap = wrap,
            AllowExpressions = false
        };
        // Padding is set only when given, so objects without it keep FastReport's default padding.
        if (pad is { } p)
            t.Padding = new System.Windows.Forms.Padding(p.Left, p.Top, p.Right, p.Bottom);
        return t;
    }

    /// <summary>
    /// For fixed-height cells: text does not wrap, and an ellipsis marks any cut.
    /// </summary>
    private static TextObject SingleLine(TextObject t)
    {
        t.WordWrap = false;
        t.Trimming = StringTrimming.EllipsisCharacter;
        return t;
    }

    private static TextObject Rtl(TextObject t)
    {
        t.RightToLeft = true;
        return t;
    }

    private static TextObject Filled(TextObject t, Color fill)
    {
        t.Fill = new global::FastReport.SolidFill(fill);
        return t;
    }

    private static TextObject Underline(TextObject t, Color color)
    {
        t.Border.Lines = BorderLines.Bottom;
        t.Border.Color = color;
        return t;
    }

    /// <summary>
    /// Swaps left and right and leaves centre and other values alone. Every right-to-left text
    /// object in this class passes its alignment through here.
    /// </summary>
    private static HorzAlign Inverse(HorzAlign a) => a switch
    {
        HorzAlign.Left => HorzAlign.Right,
        HorzAlign.Right => HorzAlign.Left,
        _ => a
    };

    /// <summary>
    /// Alignments other than Center and Right map to left.
    /// </summary>
    private static HorzAlign Align(ColumnAlign a) => a switch { ColumnAlign.Center => HorzAlign.Center, ColumnAlign.Right => HorzAlign.Right, _ => HorzAlign.Left };

    /// <summary>
    /// A filled rectangle with no border, used for bars and bands.
    /// </summary>
    private static ShapeObject Shape(string name, float x, float y, float w, float h, Color fill) => new()
    {
        Name = name, Bounds = new RectangleF(x, y, w, h),
        Fill = new global::FastReport.SolidFill(fill),
        Border = { Lines = BorderLines.None }
    };

    /// <summary>
    /// A line whose direction comes from its bounds: zero height is horizontal, zero width is
    /// vertical.
    /// </summary>
    private static LineObject Line(string name, float x, float y, float w, float h, Color color) => new()
    {
        Name = name, Bounds = new RectangleF(x, y, w, h),
        Border = { Color = color }
    };

    /// <summary>
    /// An outline box with no fill, drawn behind the panel contents.
    /// </summary>
    private static ShapeObject Box(string name, float x, float y, float w, float h, Color color)
        => new() { Name = name, Bounds = new RectangleF(x, y, w, h), Border = { Color = color } };

    /// <summary>
    /// Decodes the bytes into an image and sizes it with Zoom, which keeps the aspect ratio within
    /// the bounds. Bytes that are not an image make FromStream throw.
    /// </summary>
    private static PictureObject Picture(string name, float x, float y, float w, float h, byte[] data)
    {
        using MemoryStream stream = new(data);
        using System.Drawing.Image image = System.Drawing.Image.FromStream(stream);
        return new()
        {
            Name = name,
            Bounds = new RectangleF(x, y, w, h),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            // A copy of the image, so it outlives the stream.
            Image = new Bitmap(image)
        };
    }

    private static byte[] QrImage(string payload)
    {
        using QRCoder.QRCodeGenerator gen = new();
        using QRCoder.QRCodeData data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Error correction level M, drawn at 10 px per module.
        return new QRCoder.PngByteQRCode(data).GetGraphic(10);
    }

    private static byte[]? Image(string? b64)
    {
        if (string.IsNullOrWhiteSpace(b64)) return null;
        // Anything up to the first comma is dropped, so data-URL input works as well as bare
        // base64.
        int comma = b64.IndexOf(',');
        // Invalid base64 returns null instead of failing the build.
        try { return Convert.FromBase64String(comma >= 0 ? b64[(comma + 1)..] : b64); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// One shared 1×1 bitmap surface used only for text measuring, and always accessed under a
    /// lock.
    /// </summary>
    private static readonly Graphics Measure = Graphics.FromImage(new Bitmap(1, 1));
    /// <summary>
    /// Matches {Key} with a word-character key. Group 1 is the document key that Sub looks up.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Each call builds a new Font from the theme's family name.
    /// </summary>
    private static Font Font(string family, float size, bool bold = false) =>
        new(family, size, bold ? FontStyle.Bold : FontStyle.Regular);

    private static Color Hex(string hex)
    {
        // Colour strings that cannot be parsed turn into black, so a malformed theme value does
        // not stop the build.
        try { return ColorTranslator.FromHtml(hex); }
        catch { return Color.Black; }
    }

    /// <summary>
    /// Every character outside ASCII letters, digits and underscore becomes "_". Different keys can
    /// therefore map to the same identifier.
    /// </summary>
    private static string Ident(string value) => Regex.Replace(value, "[^A-Za-z0-9_]", "_");
}
