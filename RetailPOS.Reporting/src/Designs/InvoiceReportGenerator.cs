/*
 * Builds a printable FastReport invoice in code from a design (layout, theme and options) and a
 * document (the invoice's values and lines). Build first loads two in-memory tables: "Lines" holds
 * one row per invoice line, and "Once" holds a single blank row that makes a data band print
 * exactly once. It then creates an A4 page and stacks content from the top. The title band holds
 * the header, title and info boxes. A lines band follows, optionally wrapped in a category group
 * and a page-filling child. The totals, footer blocks and notes come last, either as bands after
 * the lines or pinned into the page footer on the last page. Each layout helper takes a starting
 * y, adds objects to a band and returns the next free y, and the caller uses that value to stack
 * the next block.
 */
using FastReport;
using FastReport.Data;
using FastReport.Format;
using FastReport.Utils;
using QRCoder;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Builds a complete <see cref="Report"/> from an <see cref="InvoiceDesign"/>: the header
/// (banner or logo placement), the lines table, and the totals/footer block (grid or stack,
/// optional QR).
/// </summary>
public static class InvoiceReportGenerator
{
    /// <summary>Top offset of the header content.</summary>
    private const float HeaderTopPx = 14f;

    /// <summary>Gap between the logo and the header text.</summary>
    private const float GapPx = 4f;

    /// <summary>Height of a single-line info row.</summary>
    private const float InfoRowHeightPx = 20f;

    /// <summary>Most lines an info value may wrap to.</summary>
    private const int MaxInfoLines = 3;

    /// <summary>
    /// Category given to lines whose Category is blank. It is sorted after every named category and
    /// is also the key for that group's subtotal.
    /// </summary>
    private const string FallbackCategoryName = "Other";

    /// <summary>
    /// Bands bind to the data sources by name, so both tables are registered and enabled before any
    /// band is created. The title band's height is the y value reached after the header, title and
    /// info blocks. The report is returned without being prepared.
    /// </summary>
    public static Report Build(InvoiceDesign design, InvoiceDocument doc)
    {
        var theme = design.Theme;
        // Color falls back to black when a theme string cannot be parsed, so a bad value changes a
        // colour and does not throw.
        var accent = Color(theme.AccentColor);
        var accentText = Color(theme.AccentTextColor);
        var muted = Color(theme.MutedColor);
        var line = Color(theme.BorderColor);
        var ink = Color(theme.TextColor);

        var report = new Report { DoublePass = true }; // "Page 1 of N" and "Continued…" are correct.
        // The "EvenRow" style is registered only when an even-row colour is set. The lines band
        // refers to it by name under the same condition further down.
        if (!string.IsNullOrWhiteSpace(theme.EvenRowColor))
        {
            report.Styles.Add(new Style { Name = "EvenRow", Fill = new SolidFill(Color(theme.EvenRowColor!)) });
        }

        // ---- Data ---------------------------------------------------------------------------
        var lines = new DataTable("Lines");
        // Columns with a blank key are dropped from both the table and the layout. activeColumns
        // keeps design order for positioning, while keys is deduplicated, so two layout columns
        // that share a key bind to the same data column.
        var activeColumns = design.Items.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Key)).ToList();
        var keys = activeColumns.Select(c => c.Key).Distinct().ToList();
        foreach (var key in keys)
        {
            // Data columns use sanitised names, so "Unit Price" becomes "Unit_Price". The image
            // column is typed byte[] so a PictureObject can bind to it. Every other column is
            // text.
            lines.Columns.Add(ColumnName(key), key == "ImageBase64" ? typeof(byte[]) : typeof(string));
        }
        // Category subtotals need a category on at least one line; running page totals need
        // at least one non-zero line amount.
        var categorised = design.Items.CategorySubtotals
            && doc.Lines.Any(l => !string.IsNullOrWhiteSpace(Get(l, "Category")));
        // Running totals are skipped when every line amount parses as zero, or fails to parse,
        // because a total that stays at 0.00 adds nothing.
        var pageTotals = design.Items.PageTotals && doc.Lines.Any(l => LineAmount(l) != 0m);
        if (categorised)
        {
            // The group columns are added after the key columns, and LineAmount after those. Each
            // row below appends its values in the same order.
            lines.Columns.Add("GroupName", typeof(string));
            lines.Columns.Add("GroupTotal", typeof(string));
        }
        // A numeric column feeds the RunningTotal sum. The display columns are strings and cannot
        // be summed.
        if (pageTotals) lines.Columns.Add("LineAmount", typeof(decimal));

        // A group header fires once per distinct adjacent key, so the rows are sorted by
        // category (the fallback category last) before they are added to the table.
        var ordered = categorised
            ? doc.Lines.OrderBy(l => Category(l) == FallbackCategoryName ? 1 : 0)
                .ThenBy(Category, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(Category, StringComparer.Ordinal)
                .ToList()
            : doc.Lines;
        // Subtotals use the same trimmed category as the sort and the group condition. The
        // dictionary uses ordinal keys, so "Food" and "food" get separate totals and separate
        // group headers, but sort next to each other.
        var groupTotals = categorised
            ? ordered.GroupBy(Category)
                .ToDictionary(g => g.Key, g => g.Sum(l => LineAmount(l)))
            : null;
        // Sorting by category changes the order of the lines, so the "No" column is renumbered
        // 1..n in printed order when grouping is on. Otherwise the document's own value is kept.
        var number = 0;
        foreach (var src in ordered)
        {
            number++;
            // Values are produced in the order of keys, which matches the order of the DataTable
            // columns added above. A mismatch here would put values under the wrong columns.
            var row = keys.Select<string, object>(key => key switch
            {
                "ItemName" => ItemName(src, keys),
                "No" when categorised => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "ImageBase64" => (object?)DataUri(Get(src, key)) ?? DBNull.Value,
                _ => Get(src, key),
            }).ToList();
            if (categorised)
            {
                row.Add(Category(src));
                // Every row of a category carries the same formatted subtotal, so the group footer
                // shows the same figure whichever row it reads. For example, lines of 10 and 5.5
                // in one category both store "15.50". "N2" uses the current culture.
                row.Add(groupTotals![Category(src)].ToString("N2"));
            }
            if (pageTotals) row.Add(LineAmount(src));
            // The array length must equal the table's column count: the keys, plus two group
            // columns when categorised, plus one amount column when page totals are on.
            lines.Rows.Add(row.ToArray());
        }

        // The single blank row exists only so that a DataBand bound to "Once" prints one time. The
        // summary, blocks and notes bands use it to flow directly after the lines.
        var once = new DataTable("Once");
        once.Columns.Add("X", typeof(string));
        once.Rows.Add("");

        report.RegisterData(lines, "Lines");
        report.RegisterData(once, "Once");
        // The registered tables are enabled here so the bands bound to them below iterate their
        // rows.
        report.GetDataSource("Lines").Enabled = true;
        report.GetDataSource("Once").Enabled = true;

        // ---- Page ---------------------------------------------------------------------------
        var layout = design.Page;
        // The paper size is fixed at A4 portrait in millimetres. Only the margins come from the
        // design.
        var page = new ReportPage
        {
            Name = "Page1",
            PaperWidth = 210f,   // A4, portrait.
            PaperHeight = 297f,
            LeftMargin = (float)layout.MarginLeftMm,
            TopMargin = (float)layout.MarginTopMm,
            RightMargin = (float)layout.MarginRightMm,
            BottomMargin = (float)layout.MarginBottomMm,
        };
        report.Pages.Add(page);

        // The printable width is converted from millimetres to report units. With 10 mm margins on
        // each side, 190 mm × about 3.78 gives roughly 718 units, which every horizontal position
        // below divides up.
        var width = (float)((210d - layout.MarginLeftMm - layout.MarginRightMm) * Units.Millimeters);
        // An empty string means no watermark. WatermarkText resolves the fixed, custom and
        // automatic modes.
        var watermark = WatermarkText(design, doc);
        if (!string.IsNullOrWhiteSpace(watermark))
        {
            page.Watermark.Enabled = true;
            page.Watermark.Text = watermark;
            page.Watermark.Font = Font(theme.FontEn, 72f, bold: true);
            // An alpha of 34 out of 255 makes the text faint. "CANCELLED" is drawn in firebrick;
            // every other watermark uses the theme accent.
            page.Watermark.TextFill = new SolidFill(System.Drawing.Color.FromArgb(34,
                watermark == "CANCELLED" ? System.Drawing.Color.Firebrick : accent));
            page.Watermark.TextRotation = WatermarkTextRotation.ForwardDiagonal;
            page.Watermark.ShowTextOnTop = true;
        }

        // A QR needs both the design switch and a payload. Its size is clamped, so a requested 300
        // becomes 240 and 40 becomes 60.
        var hasQr = design.Totals.ShowQr && doc.QrPayload != null;
        var qrSize = (float)Math.Clamp(design.Totals.QrSizePx, 60d, 240d);
        // In letterhead mode the header area belongs to the printed paper, so a header QR
        // moves beside the totals instead.
        var qrPlacement = design.Totals.QrPosition == QrPlacement.Header && layout.LetterheadMode
            ? QrPlacement.BesideTotals : design.Totals.QrPosition;

        // The title band collects the header, title and info objects. Its height is assigned once
        // y is final.
        var title = new ReportTitleBand { Name = "ReportTitle1", Width = width };
        page.ReportTitle = title;

        float y;
        // On pre-printed letterhead the shop's own details are printed on the paper; the
        // header area is left free for them.
        if (layout.LetterheadMode)
        {
            // Letterhead mode reserves blank paper height instead of drawing a header. For
            // example, 40 mm becomes about 151 units before the title starts.
            y = (float)(layout.LetterheadSpaceMm * Units.Millimeters);
        }
        else
        {
            if (design.Header.ShowTopBar)
            {
                // A 6-unit accent strip across the very top, drawn before the header content that
                // starts at HeaderTopPx.
                title.Objects.Add(Rect("barTop", 0, 0, width, 6, accent));
            }
            var qrInHeader = hasQr && qrPlacement == QrPlacement.Header;
            // A header QR takes its size plus an 8-unit gap from the right of the header's width.
            // The header text then lays out in the narrower area. Without a QR, the 8-unit gap is
            // added to the header's bottom.
            y = qrInHeader
                ? Header(title, design, doc, width - qrSize - 8, muted, ink)
                : Header(title, design, doc, width, muted, ink) + 8;
            if (qrInHeader)
            {
                // The QR sits flush right at y 14, which matches HeaderTopPx. y becomes whichever
                // is lower, the header text or the QR, plus 8. For example, header 90 and QR 100
                // gives max(90, 114) + 8 = 122.
                title.Objects.Add(Picture("picQr", width - qrSize, 14, qrSize, qrSize, QrPng(doc.QrPayload!)));
                y = Math.Max(y, 14 + qrSize) + 8;
            }
        }

        var titleStyle = design.Title.Style;
        var titleHeight = (float)design.Title.HeightPx;
        // Band draws an accent bar with English on the left half and Arabic on the right half.
        // Stacked applies only when the document is bilingual and has an Arabic title; otherwise
        // it falls through to default. Default prints one centred line.
        switch (titleStyle)
        {
            case TitleStyle.Band:
                title.Objects.Add(Rect("barTitle", 0, y, width, titleHeight, accent));
                // Each half is width/2 − 19 wide. English starts 12 units in, and Arabic starts 7
                // units past the middle, which leaves a gap between them.
                title.Objects.Add(Text("txtTitleEn", 12, y, width / 2 - 19, titleHeight, doc["TitleEn"],
                    Font(theme.FontEn, 15, bold: true), accentText, HorzAlign.Left, VertAlign.Center));
                if (doc.Bilingual)
                {
                    title.Objects.Add(Rtl(Text("txtTitleAr", width / 2 + 7, y, width / 2 - 19, titleHeight, doc["TitleAr"],
                        Font(theme.FontAr, 16, bold: true), accentText, ReverseAlign(HorzAlign.Right), VertAlign.Center)));
                }
                break;
            case TitleStyle.Stacked when doc.Bilingual && !string.IsNullOrWhiteSpace(doc["TitleAr"]):
                // The Arabic line takes 55% of the title height and sits bottom-aligned above the
                // smaller English line. For a height of 40, that is 22 for Arabic and 18 for
                // English.
                var arH = (float)Math.Round(titleHeight * 0.55);
                title.Objects.Add(Rtl(Text("txtTitleAr", 0, y, width, arH, doc["TitleAr"],
                    Font(theme.FontAr, 15, bold: true), ink, HorzAlign.Center, VertAlign.Bottom)));
                title.Objects.Add(Text("txtTitleEn", 0, y + arH, width, titleHeight - arH, doc["TitleEn"],
                    Font(theme.FontEn, 11, bold: true), ink, HorzAlign.Center, VertAlign.Top));
                break;
            default:
                // Only Plain joins the two titles with a middle dot, Arabic first. Every other
                // style that reaches this branch, including Stacked without an Arabic title,
                // prints only the English title.
                var titleText = titleStyle == TitleStyle.Plain && doc.Bilingual && !string.IsNullOrWhiteSpace(doc["TitleAr"])
                    ? doc["TitleAr"] + "  ·  " + doc["TitleEn"] : doc["TitleEn"];
                title.Objects.Add(Text("txtTitle", 0, y, width, titleHeight, titleText,
                    Font(theme.FontAr, 15, bold: true), ink, HorzAlign.Center, VertAlign.Center));
                break;
        }
        // A fixed 12-unit gap separates the title from the info block, or from the end of the
        // band.
        y += titleHeight + 12;

        if (design.Info.Show)
        {
            y = Info(title, design, doc, y, width, muted, line) + 12;
        }
        // The band ends exactly where the stacked content ended, so the lines table starts right
        // under it.
        title.Height = y;

        // ---- Lines --------------------------------------------------------------------------
        var items = design.Items;
        // An empty header colour falls back to the theme accent, and an empty header text colour
        // falls back to the accent text colour.
        var headerFill = string.IsNullOrWhiteSpace(items.HeaderColor) ? accent : Color(items.HeaderColor!);
        var headerInk = string.IsNullOrWhiteSpace(items.HeaderTextColor) ? accentText : Color(items.HeaderTextColor!);
        // The column layout is computed once. The data cells, header cells and filler cells all
        // use the same x and width, so they stay aligned.
        var columns = Columns(activeColumns, width).ToList();

        // With an image column, each row is at least the clamped image size plus 4 units. For
        // example, a row height of 22 with a 60-unit image gives rows of 64.
        var hasImage = keys.Contains("ImageBase64");
        var band = new DataBand
        {
            Name = "LinesBand",
            Width = width,
            CanGrow = true,
            DataSource = report.GetDataSource("Lines"),
            // An item image column raises the row to the image size.
            Height = hasImage ? (float)Math.Max(items.RowHeightPx, Math.Clamp(items.ImageSizePx, 20d, 120d) + 4d) : (float)items.RowHeightPx,
        };
        if (!string.IsNullOrWhiteSpace(theme.EvenRowColor))
        {
            band.EvenStyle = "EvenRow";
        }
        // A bilingual header carries two rows: English over Arabic.
        var columnHeader = new DataHeaderBand
        {
            Name = "LinesHeader",
            Width = width,
            Height = doc.Bilingual ? 36 : 22,
            RepeatOnEveryPage = true,
        };
        // The header prints with the data band and repeats on each page. When grouping is on, it
        // moves to the group band.
        band.Header = columnHeader;

        var fontPt = (float)items.FontSizePt;
        // Each design column becomes a data cell bound by a "[Lines.X]" expression. Expressions
        // must be switched back on because the Text helper creates cells with expressions
        // disabled.
        foreach (var column in columns)
        {
            var columnName = ColumnName(column.column.Key);
            var dataCell = Text("txtLine" + columnName, column.x, 0, column.width, band.Height,
                "[Lines." + columnName + "]",
                Font(column.column.ArabicFont ? theme.FontAr : theme.FontEn, fontPt, column.column.Bold),
                ink, Align(column.column.Align), VertAlign.Center);
            dataCell.AllowExpressions = true;
            dataCell.CanGrow = column.column.CanGrow;
            // Full grid boxes every cell. Otherwise only a bottom rule separates the rows.
            dataCell.Border.Lines = items.FullGrid ? BorderLines.All : BorderLines.Bottom;
            dataCell.Border.Color = line;
            dataCell.Padding = new(4, 2, 4, 2);
            // For the image column, the bordered text cell stays (empty) so the grid lines
            // continue. A picture bound to the byte[] column is laid over it, inset by 2 units on
            // each side.
            if (column.column.Key == "ImageBase64")
            {
                dataCell.Text = "";
                dataCell.AllowExpressions = false;
                band.Objects.Add(dataCell);
                band.Objects.Add(new PictureObject
                {
                    Name = "picLine" + columnName,
                    Bounds = new RectangleF(column.x + 2, 2, column.width - 4, band.Height - 4),
                    DataColumn = "Lines." + columnName,
                    SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                });
            }
            else
            {
                band.Objects.Add(dataCell);
            }
            // A bilingual header puts an 18-unit English cell, bottom-aligned, above an 18-unit
            // Arabic cell. A single-language header uses one 22-unit cell.
            var headerEn = Text("txtCol" + columnName + "En", column.x, 0, column.width, doc.Bilingual ? 18 : 22,
                column.column.HeaderEn, Font(theme.FontEn, 8.5f, bold: true), headerInk, Align(column.column.Align),
                doc.Bilingual ? VertAlign.Bottom : VertAlign.Center);
            headerEn.Fill = new SolidFill(headerFill);
            headerEn.Padding = new(4, 0, 4, 0);
            if (items.FullGrid)
            {
                // In a bilingual full grid, the English cell leaves out its bottom border and the
                // Arabic cell leaves out its top border, so the two look like one header cell.
                headerEn.Border.Lines = doc.Bilingual ? BorderLines.Left | BorderLines.Right | BorderLines.Top : BorderLines.All;
                headerEn.Border.Color = line;
            }
            columnHeader.Objects.Add(headerEn);
            if (doc.Bilingual)
            {
                // When the Arabic header text is empty, the English font is used instead of the
                // Arabic one. No wrapping keeps the cell to a single line.
                var headerAr = Rtl(Text("txtCol" + columnName + "Ar", column.x, 18, column.width, 18,
                    column.column.HeaderAr, Font(string.IsNullOrEmpty(column.column.HeaderAr) ? theme.FontEn : theme.FontAr, 7.5f, bold: true),
                    headerInk, ReverseAlign(Align(column.column.Align)), VertAlign.Top));
                headerAr.Fill = new SolidFill(headerFill);
                headerAr.Padding = new(4, 0, 4, 0);
                headerAr.WordWrap = false;
                if (items.FullGrid)
                {
                    headerAr.Border.Lines = BorderLines.Left | BorderLines.Right | BorderLines.Bottom;
                    headerAr.Border.Color = line;
                }
                columnHeader.Objects.Add(headerAr);
            }
        }

        // Only one of the plain data band or the group band is added to the page. The group band
        // owns the data band through its Data property.
        BandBase lineBand = band;
        if (categorised)
        {
            var groupFill = Color(theme.PanelColor);
            // The group starts a new header whenever GroupName changes between adjacent rows.
            // SortOrder None keeps the pre-sort, which puts the fallback category last.
            var group = new GroupHeaderBand
            {
                Name = "CategoryGroup",
                Width = width,
                Height = 22,
                Condition = "[Lines.GroupName]",
                Data = band,
                // The lines are already in category order (see the pre-sort above).
                SortOrder = FastReport.SortOrder.None,
                Header = columnHeader,
                KeepWithData = true,
            };
            // The column header moves from the data band to the group.
            band.Header = null;
            // The group header is a full-width panel-coloured strip that shows the category name
            // through an expression.
            var groupName = Filled(Text("txtGroupName", 0, 0, width, 22, "[Lines.GroupName]",
                Font(theme.FontAr, 9.5f, bold: true), ink, HorzAlign.Left, VertAlign.Center, (6, 0, 6, 0)), groupFill);
            groupName.AllowExpressions = true;
            group.Objects.Add(groupName);
            var groupFooter = new GroupFooterBand { Name = "CategoryFooter", Width = width, Height = 22 };
            // The subtotal is placed under the last "TotalDisplay" column. If there is no such
            // column, the default tuple has a null column and the subtotal takes a 140-unit cell
            // at the right edge.
            var totalColumn = columns.LastOrDefault(c => c.column.Key == "TotalDisplay");
            var totalX = totalColumn.column == null ? width - 140 : totalColumn.x;
            var totalWidth = totalColumn.column == null ? 140 : totalColumn.width;
            // The label fills everything to the left of the subtotal cell and is right-aligned, so
            // it ends next to the amount.
            groupFooter.Objects.Add(Text("txtGroupTotalLabel", 0, 0, totalX, 22,
                doc.Bilingual ? "Subtotal  ·  المجموع الفرعي" : "Subtotal",
                Font(theme.FontAr, 8.5f, bold: true), muted, HorzAlign.Right, VertAlign.Center, (4, 0, 8, 0)));
            var groupTotal = Text("txtGroupTotal", totalX, 0, totalWidth, 22, "[Lines.GroupTotal]",
                Font(theme.FontEn, 9f, bold: true), ink, HorzAlign.Right, VertAlign.Center, (4, 0, 4, 0));
            groupTotal.AllowExpressions = true;
            groupTotal.Border.Lines = BorderLines.Top;
            groupTotal.Border.Color = line;
            groupFooter.Objects.Add(groupTotal);
            group.GroupFooter = groupFooter;
            lineBand = group;
        }
        page.Bands.Add(lineBand);

        // Running total: a cumulative sum of the printed lines, brought forward at the top of
        // each following page and carried forward at the bottom of each page but the last.
        if (pageTotals)
        {
            // The total sums LineAmount for each printed row of the lines band. Because
            // ResetAfterPrint is false, it keeps accumulating across pages and is not restarted by
            // each page footer that shows it.
            report.Dictionary.Totals.Add(new Total
            {
                Name = "RunningTotal",
                TotalType = TotalType.Sum,
                Expression = "[Lines.LineAmount]",
                Evaluator = band,
                ResetAfterPrint = false,
            });
            // The print flags leave out FirstPage and SinglePage, so "Brought forward" appears
            // only from the second page on.
            var header = new PageHeaderBand { Name = "PageHeader1", Width = width, Height = 20, PrintOn = PrintOn.LastPage | PrintOn.OddPages | PrintOn.EvenPages };
            var broughtForward = Text("txtBroughtForward", 0, 0, width, 18,
                (doc.Bilingual ? "Brought forward  ·  رصيد منقول  " : "Brought forward  ") + "[RunningTotal]",
                Font(theme.FontAr, 8.5f, bold: true), ink, HorzAlign.Right, VertAlign.Center, (4, 0, 4, 0));
            broughtForward.AllowExpressions = true;
            // A fixed two-decimal format makes the running total read like "1,234.50" whatever the
            // thread culture.
            broughtForward.Format = AmountFormat();
            broughtForward.Border.Lines = BorderLines.Bottom;
            broughtForward.Border.Color = line;
            header.Objects.Add(broughtForward);
            page.PageHeader = header;
        }

        // Pin the totals/notes/footer to the page bottom when requested or when the lines
        // block fills the page.
        var pinSummary = design.Totals.PinToBottom || items.FillPage;
        if (items.FillPage)
        {
            // An empty filler row under the lines consumes the unused space of the page.
            var linesFooter = new DataFooterBand { Name = "LinesFooter", Width = width, Height = 0 };
            band.Footer = linesFooter;
            var filler = new ChildBand { Name = "LinesFiller", Width = width, Height = (float)items.RowHeightPx, FillUnusedSpace = true };
            foreach (var column in columns)
            {
                var fillerCell = Text("txtFill" + ColumnName(column.column.Key), column.x, 0, column.width, filler.Height, "",
                    Font(theme.FontEn, fontPt), ink, HorzAlign.Left, VertAlign.Center);
                // The filler cells copy the column positions and border style of the data cells,
                // so the empty rows continue the table's grid.
                fillerCell.Border.Lines = items.FullGrid ? BorderLines.Left | BorderLines.Right | BorderLines.Bottom : BorderLines.Bottom;
                fillerCell.Border.Color = line;
                filler.Objects.Add(fillerCell);
            }
            linesFooter.Child = filler;
            // With category grouping the footer goes to the group instead.
            if (lineBand is GroupHeaderBand grouped)
            {
                band.Footer = null;
                grouped.Footer = linesFooter;
            }
        }

        // ---- Totals + notes + footer block --------------------------------------------------
        var footer = design.Footer;
        var qrBesideTotals = hasQr && qrPlacement == QrPlacement.BesideTotals;
        var qrBelowTotals = hasQr && qrPlacement == QrPlacement.BelowTotals;

        // When unpinned, three bands bound to "Once" print once after the lines: totals, footer
        // blocks, and notes. CanShrink lets each close up around short content.
        if (!pinSummary)
        {
            // Unpinned: the totals, footer blocks and notes follow the lines as one-row bands.
            var summaryBand = new DataBand { Name = "SummaryBand", Width = width, CanGrow = true, CanShrink = true, DataSource = report.GetDataSource("Once") };
            // Totals start 14 units into the band. The band height is the returned bottom plus 10.
            summaryBand.Height = TotalsBlock(summaryBand, design, doc, width, 14, qrBesideTotals, qrSize, muted, line, accent, accentText) + 10;
            page.Bands.Add(summaryBand);

            var blocks = new DataBand { Name = "BlocksBand", Width = width, CanGrow = true, CanShrink = true, DataSource = report.GetDataSource("Once") };
            var blocksHeight = FooterBlocks(blocks, design, doc, width, 4, qrBelowTotals, qrSize, muted, line);
            // FooterBlocks returns its start y (4) when it added nothing. The blocks band is added
            // only when something was drawn.
            if (blocksHeight > 4)
            {
                blocks.Height = blocksHeight + 6;
                page.Bands.Add(blocks);
            }

            if ((footer.ShowNotes && !string.IsNullOrWhiteSpace(doc["Notes"]))
                || (footer.ShowFooterText && !string.IsNullOrWhiteSpace(doc["FooterText"])))
            {
                // The notes band is a fixed 44 units, with notes at y 4 and footer text at y 24.
                // Both can grow or shrink, so longer or missing text resizes the band.
                var notesBand = new DataBand { Name = "NotesBand", Width = width, Height = 44, CanGrow = true, CanShrink = true, DataSource = report.GetDataSource("Once") };
                if (footer.ShowNotes)
                {
                    var notes = Text("txtNotes", 0, 4, width, 18, doc["Notes"], Font(theme.FontEn, 8.5f), muted, HorzAlign.Left, VertAlign.Top);
                    notes.CanGrow = notes.CanShrink = true;
                    notesBand.Objects.Add(notes);
                }
                if (footer.ShowFooterText)
                {
                    var footerText = Text("txtFooter", 0, 24, width, 18, doc["FooterText"], Font(theme.FontAr, 9.5f, bold: true), ink, HorzAlign.Center, VertAlign.Top);
                    footerText.CanGrow = footerText.CanShrink = true;
                    notesBand.Objects.Add(footerText);
                }
                page.Bands.Add(notesBand);
            }
        }
        // Bottom lines go through Resolve. A placeholder line whose fields are all blank becomes
        // empty and is then skipped.
        var bottomEn = Resolve(footer.BottomLineEn, doc);
        var bottomAr = doc.Bilingual ? Resolve(footer.BottomLineAr, doc) : "";
        var hasBottomLines = !string.IsNullOrWhiteSpace(bottomEn) || !string.IsNullOrWhiteSpace(bottomAr);
        // A page footer is built only if something needs it: the pinned summary, bottom lines, the
        // software line, page numbers, or carried-forward totals.
        if (pinSummary || hasBottomLines || footer.ShowSoftwareLine || footer.ShowPageNumbers || pageTotals)
        {
            var footerBand = new PageFooterBand { Name = "PageFooter1", Width = width };
            var footerY = 0f;
            if (pageTotals)
            {
                // When pinned, "Carried forward" takes a 300-unit slot at the right of the first
                // row, sharing it with the centred "Continued" text. When unpinned, it spans the
                // full width and pushes the rest of the footer down to 18.
                var carriedForward = Text("txtCarriedForward", pinSummary ? width - 300 : 0, pinSummary ? 2 : 0,
                    pinSummary ? 300 : width, 16,
                    (doc.Bilingual ? "Carried forward  ·  رصيد مرحّل  " : "Carried forward  ") + "[RunningTotal]",
                    Font(theme.FontAr, 8.5f, bold: true), ink, HorzAlign.Right, VertAlign.Top, (4, 0, 4, 0));
                carriedForward.AllowExpressions = true;
                carriedForward.Format = AmountFormat();
                // The flags leave out LastPage and SinglePage, so the carried-forward amount
                // appears only on pages that have a following page.
                carriedForward.PrintOn = PrintOn.FirstPage | PrintOn.OddPages | PrintOn.EvenPages;
                footerBand.Objects.Add(carriedForward);
                if (!pinSummary)
                {
                    footerY = 18;
                }
            }
            if (pinSummary)
            {
                // The "Continued" line uses the same flags, so it marks every page except the
                // final one.
                var continued = Text("txtContinued", 0, 2, width, 16, doc.Bilingual ? "Continued on the next page  ·  يتبع في الصفحة التالية" : "Continued on the next page",
                    Font(theme.FontAr, 8f, bold: true), muted, HorzAlign.Center, VertAlign.Top);
                continued.PrintOn = PrintOn.FirstPage | PrintOn.OddPages | PrintOn.EvenPages;
                footerBand.Objects.Add(continued);
                // Everything added from here on prints on the last page only.
                var fromHere = footerBand.Objects.Count;
                // Totals start at y 8, which overlaps the row used by "Continued". The two never
                // print on the same page, so they do not collide.
                footerY = TotalsBlock(footerBand, design, doc, width, 8, qrBesideTotals, qrSize, muted, line, accent, accentText);
                footerY = FooterBlocks(footerBand, design, doc, width, footerY + 6, qrBelowTotals, qrSize, muted, line);
                if (footer.ShowNotes && !string.IsNullOrWhiteSpace(doc["Notes"]))
                {
                    // The pinned notes get a fixed 30-unit box. Unlike the notes band, they do not
                    // grow with the text.
                    footerBand.Objects.Add(Text("txtNotes", 0, footerY + 4, width, 30, doc["Notes"], Font(theme.FontEn, 8.5f), muted, HorzAlign.Left, VertAlign.Top));
                    footerY += 36;
                }
                if (footer.ShowFooterText && !string.IsNullOrWhiteSpace(doc["FooterText"]))
                {
                    footerBand.Objects.Add(Text("txtFooter", 0, footerY + 4, width, 18, doc["FooterText"], Font(theme.FontAr, 9.5f, bold: true), ink, HorzAlign.Center, VertAlign.Top));
                    footerY += 24;
                }
                // Every object added after fromHere gets LastPage and SinglePage, which covers
                // both multi-page and one-page invoices. OfType keeps only components that have
                // PrintOn.
                foreach (var element in footerBand.Objects.OfType<ReportComponentBase>().Skip(fromHere))
                {
                    element.PrintOn = PrintOn.LastPage | PrintOn.SinglePage;
                }
                footerY += 4;
            }
            if (hasBottomLines)
            {
                // Two bottom lines split the width: English on the left, Arabic on the right, with
                // an 8-unit gap between them. A single line takes the full width.
                if (!string.IsNullOrWhiteSpace(bottomEn) && !string.IsNullOrWhiteSpace(bottomAr))
                {
                    footerBand.Objects.Add(Text("txtBottomEn", 0, footerY, width / 2 - 4, 16, bottomEn, Font(theme.FontEn, 8f), ink, HorzAlign.Center, VertAlign.Top));
                    footerBand.Objects.Add(Rtl(Text("txtBottomAr", width / 2 + 4, footerY, width / 2 - 4, 16, bottomAr, Font(theme.FontAr, 8f), ink, HorzAlign.Center, VertAlign.Top)));
                }
                else if (!string.IsNullOrWhiteSpace(bottomEn))
                {
                    footerBand.Objects.Add(Text("txtBottomEn", 0, footerY, width, 16, bottomEn, Font(theme.FontEn, 8f), ink, HorzAlign.Center, VertAlign.Top));
                }
                else
                {
                    footerBand.Objects.Add(Rtl(Text("txtBottomAr", 0, footerY, width, 16, bottomAr, Font(theme.FontAr, 8f), ink, HorzAlign.Center, VertAlign.Top)));
                }
                footerY += 18;
            }
            // A 1-unit rule sits just above the software line and page numbers. Both texts start 6
            // units below footerY, and the band ends 26 units below it.
            footerBand.Objects.Add(Rect("barBottom", 0, footerY + 2, width, 1, line));
            if (footer.ShowSoftwareLine)
            {
                footerBand.Objects.Add(Text("txtSoftware", 0, footerY + 6, 400, 16,
                    RetailPOS.Domain.Branding.AppBrand.SoftwareFooter, Font(theme.FontEn, 7.5f), muted, HorzAlign.Left, VertAlign.Top));
            }
            if (footer.ShowPageNumbers)
            {
                // The page number uses FastReport's page variables. The total page count is known
                // only because the report runs in double pass.
                var pageNumber = Text("txtPage", width - 300, footerY + 6, 300, 16, "Page [Page#] of [TotalPages#]",
                    Font(theme.FontEn, 7.5f), muted, HorzAlign.Right, VertAlign.Top);
                pageNumber.AllowExpressions = true;
                footerBand.Objects.Add(pageNumber);
            }
            footerBand.Height = footerY + 26;
            page.PageFooter = footerBand;
        }
        return report;
    }

    /// <summary>Adds the banner, or the logo and the header lines, and returns the next free y.</summary>
    private static float Header(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float width, System.Drawing.Color muted, System.Drawing.Color ink)
    {
        var logo = design.Header;
        var theme = design.Theme;
        var logoWidth = (float)logo.LogoWidthPx;
        var logoHeight = (float)logo.LogoHeightPx;

        float textX, textWidth, arX, arWidth, logoLeft;
        HorzAlign horz, arHorz;
        float first;
        if (logo.Style == HeaderStyle.Banner)
        {
            // One wide image replaces the logo and the header lines.
            var banner = DataUri(logo.BannerImageBase64) ?? doc.Logo;
            var bannerHeight = (float)logo.BannerHeightPx;
            if (banner is { Length: > 0 })
            {
                band.Objects.Add(Picture("picBanner", 0, HeaderTopPx, width, bannerHeight, banner));
            }
            return HeaderTopPx + bannerHeight;
        }
        if (logo.Style == HeaderStyle.LogoLeft)
        {
            // Logo on the left with the text block beside it.
            logoLeft = 0f;
            var textArea = width - logoWidth - GapPx;
            textX = logoWidth + GapPx;
            textWidth = doc.Bilingual ? textArea / 2 - 2 : textArea;
            arX = textX + textWidth + GapPx;
            arWidth = textArea - textWidth - GapPx;
        }
        else
        {
            // Logo in the middle: English and Arabic get equal sides with a 4-unit gap each. For
            // width 700 and logo 120, the sides are 286 wide, the logo starts at 290 and Arabic
            // starts at 414.
            textWidth = arWidth = (width - logoWidth) / 2 - GapPx;
            textX = 0;
            logoLeft = textWidth + GapPx;
            arX = width - arWidth;
        }
        var centered = logo.TextAlign == HeaderTextAlign.Centered;
        horz = centered ? HorzAlign.Center : HorzAlign.Left;
        // Centered text stays centred in both languages. Otherwise English is left-aligned, and
        // Arabic gets ReverseAlign(Right) together with right-to-left text.
        arHorz = centered ? HorzAlign.Center : ReverseAlign(HorzAlign.Right);

        first = HeaderTopPx;

        // The logo's bottom is kept in first, so a tall logo pushes the title down even when the
        // text rows are shorter.
        if (doc.Logo is { Length: > 0 })
        {
            band.Objects.Add(Picture("picLogo", logoLeft, HeaderTopPx, logoWidth, logoHeight, doc.Logo));
            first = HeaderTopPx + logoHeight;
        }

        var y = HeaderTopPx;
        var bandIndex = 0;
        var isFirstLine = true;
        foreach (var lineDef in logo.Lines)
        {
            // The index advances even for skipped lines, so object names follow the line's
            // position in the design and stay unique.
            bandIndex++;
            var en = Resolve(lineDef.En, doc);
            var ar = doc.Bilingual ? Resolve(lineDef.Ar, doc) : "";
            // A line is dropped only when SkipWhenEmpty is set and both texts are blank. An empty
            // line without that flag still takes up its row height.
            if (lineDef.SkipWhenEmpty && string.IsNullOrWhiteSpace(en) && string.IsNullOrWhiteSpace(ar))
            {
                continue;
            }
            var sizePt = (float)lineDef.SizePt;
            // Lines of 13 pt or more get a 28-unit row (26 for the text box). Multi-line entries
            // get 15 units per line, so 3 lines give 45. Every other line gets 16.
            var rowHeight = sizePt >= 13 ? 28f
                : lineDef.MaxLines > 1 ? 15f * lineDef.MaxLines
                : 16f;
            var glyphHeight = sizePt >= 13 ? 26f : rowHeight;
            var lineInk = lineDef.Muted ? muted : ink;
            if (isFirstLine)
            {
                // The first line may get its own text colour and a coloured band behind it.
                isFirstLine = false;
                if (!string.IsNullOrWhiteSpace(logo.FirstLineTextColor))
                {
                    lineInk = Color(logo.FirstLineTextColor!);
                }
                if (!string.IsNullOrWhiteSpace(logo.FirstLineBandColor))
                {
                    // Inserting at index 0 puts the coloured strip first in the band's object
                    // list, behind the name text. It extends 2 units above the row.
                    band.Objects.Insert(0, Rect("barName", 0, y - 2, width, glyphHeight + 2, Color(logo.FirstLineBandColor!)));
                }
            }
            if (!string.IsNullOrWhiteSpace(en))
            {
                var enElement = Text($"txtHeadEn{bandIndex}", textX, y, textWidth, glyphHeight, en,
                    Font(theme.FontEn, sizePt, lineDef.Bold), lineInk, horz, VertAlign.Top);
                // Text boxes may grow only for multi-line or large lines. Other header lines keep
                // their fixed height.
                enElement.CanGrow = lineDef.MaxLines > 1 || sizePt >= 13;
                band.Objects.Add(enElement);
            }
            if (!string.IsNullOrWhiteSpace(ar))
            {
                var arElement = Rtl(Text($"txtHeadAr{bandIndex}", arX, y, arWidth, glyphHeight, ar,
                    Font(theme.FontAr, sizePt, lineDef.Bold), lineInk, arHorz, VertAlign.Top));
                arElement.CanGrow = lineDef.MaxLines > 1 || sizePt >= 13;
                band.Objects.Add(arElement);
            }
            y += rowHeight;
        }

        return Math.Max(first, y);
    }

    /// <summary>Adds the info block (document reference, seller, party) under <paramref name="y"/> and returns the next free y.</summary>
    private static float Info(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float y, float width, System.Drawing.Color muted, System.Drawing.Color line)
    {
        var info = design.Info;
        switch (info.Style)
        {
            case InfoStyle.Pills:
                return PillsInfo(band, design, doc, y, width, muted, line);
            case InfoStyle.Panels:
                // Panels stacks a full-width, two-column document box on top. Below it, seller and
                // party boxes sit side by side with an 18-unit gap, sized to the taller of the
                // two.
                var panelY = y;
                if (info.DocumentFields.Count > 0)
                {
                    // The document box is measured over the full width with two columns. The same
                    // arguments are passed to CareInfoBox, so the measured and drawn row heights
                    // match.
                    var wide = CareInfoHeight(info.DocumentFields, 2, labelled: true, party: false, width, design, doc);
                    CareInfoBox(band, "Doc", 0, panelY, width, wide, info.DocumentHeadingEn, info.DocumentHeadingAr,
                        info.DocumentFields, columns: 2, labelled: true, party: false, design, doc, muted, line);
                    panelY += wide + 8;
                }
                var half = (width - 18f) / 2;
                var height = Math.Max(
                    CareInfoHeight(info.SellerFields, 1, labelled: true, party: false, half, design, doc),
                    CareInfoHeight(info.PartyFields, 1, labelled: true, party: true, half, design, doc));
                // PartyFirst swaps the two half-width boxes: party on the left and seller on the
                // right.
                var sellerX = info.PartyFirst ? width - half : 0f;
                var partyX = info.PartyFirst ? 0f : width - half;
                CareInfoBox(band, "Seller", sellerX, panelY, half, height, info.SellerHeadingEn, info.SellerHeadingAr,
                    info.SellerFields, columns: 1, labelled: true, party: false, design, doc, muted, line);
                CareInfoBox(band, "Party", partyX, panelY, half, height, doc["PartyTitleEn"], doc["PartyTitleAr"],
                    info.PartyFields, columns: 1, labelled: true, party: true, design, doc, muted, line);
                return panelY + height;
            default:
                // The default style puts the document and party boxes side by side at the same
                // height. The party box shows labels only when ShowPartyLabels is set.
                var panelWidth = (width - 18f) / 2;
                var comfortHeight = Math.Max(
                    CareInfoHeight(info.DocumentFields, 1, labelled: true, party: false, panelWidth, design, doc),
                    CareInfoHeight(info.PartyFields, 1, info.ShowPartyLabels, party: true, panelWidth, design, doc));
                var firstX = info.PartyFirst ? width - panelWidth : 0f;
                var secondX = info.PartyFirst ? 0f : width - panelWidth;
                CareInfoBox(band, "Doc", firstX, y, panelWidth, comfortHeight, info.DocumentHeadingEn, info.DocumentHeadingAr,
                    info.DocumentFields, columns: 1, labelled: true, party: false, design, doc, muted, line);
                CareInfoBox(band, "Party", secondX, y, panelWidth, comfortHeight, doc["PartyTitleEn"], doc["PartyTitleAr"],
                    info.PartyFields, columns: 1, info.ShowPartyLabels, party: true, design, doc, muted, line);
                return y + comfortHeight;
        }
    }

    /// <summary>
    /// Draws one bordered info box: an optional heading strip, then the fields in a grid of the
    /// given column count. Row heights come from the same measurement CareInfoHeight uses, so the
    /// content fits the height the caller allocated.
    /// </summary>
    private static void CareInfoBox(ReportTitleBand band, string idPrefix,
        float x, float y, float width, float height, string headingEn, string headingAr,
        IReadOnlyList<InfoField> fields, int columns, bool labelled, bool party, InvoiceDesign design, InvoiceDocument doc,
        System.Drawing.Color muted, System.Drawing.Color line)
    {
        var theme = design.Theme;
        var ink = Color(theme.TextColor);
        // The outline is added first, so it sits behind the heading and values added after it.
        band.Objects.Add(Box($"box{idPrefix}", x, y, width, height, line));
        if (design.Info.ShowHeadings)
        {
            var heading = Text($"txt{idPrefix}HeadEn", x, y, width, 22, "  " + headingEn, Font(theme.FontEn, 9, bold: true), ink, HorzAlign.Left, VertAlign.Center);
            heading.Fill = new SolidFill(Color(theme.PanelColor));
            band.Objects.Add(heading);
            if (doc.Bilingual)
            {
                // The Arabic heading takes a 144-unit slot at the box's right edge, over the same
                // strip as the English heading.
                band.Objects.Add(Rtl(Text($"txt{idPrefix}HeadAr", x + width - 150, y, 144, 22, headingAr,
                    Font(theme.FontAr, 9, bold: true), ink, ReverseAlign(HorzAlign.Right), VertAlign.Center)));
            }
        }
        var rowY = y + ContentInsetPx(design);
        var cellWidth = width / columns;
        var rowHeights = CareRowHeights(fields, columns, labelled, party, width, design, doc);
        var currentY = rowY;
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            // Field i is in row i / columns. When a new row starts, currentY advances by the
            // previous row's height. For example, with 2 columns, fields 0 and 1 share row 0 and
            // field 2 starts row 1.
            var row = index / columns;
            var rowHeight = rowHeights[row];
            if (index > 0 && index % columns == 0)
            {
                currentY += rowHeights[row - 1];
            }
            var currentX = x + index % columns * cellWidth;
            var number = index + 1;
            // A horizontal rule goes under each row except the last, drawn once per row from its
            // first cell. Vertical separators go before every cell except the first in a row.
            if (design.Info.RowLines && index % columns == 0 && row < rowHeights.Length - 1)
            {
                band.Objects.Add(Line($"ln{idPrefix}{row}", x, currentY + rowHeight, width, 0, line));
            }
            if (design.Info.RowLines && columns > 1 && index % columns > 0)
            {
                band.Objects.Add(Line($"ln{idPrefix}V{index}", currentX, currentY, 0, rowHeight, line));
            }
            var (font, valueInk) = CareField(field, labelled, party, design);
            // In party boxes, only the name and VAT values keep the normal ink. Every other party
            // value is muted.
            if (party && field.Key != "PartyName" && field.Key != "PartyVat")
            {
                valueInk = muted;
            }
            // Labelled cells lose 180 units to labels: an 86-unit English label at +8 and an
            // 80-unit Arabic label at the right. The value starts at +94.
            var valueWidth = Gutter(cellWidth, labelled);
            var measuredHeight = CareRowHeight(field, valueWidth, labelled, party, design, doc);
            // Values that fit one 20-unit row are cut off with an ellipsis. Taller values wrap,
            // with top padding that centres the first line in a 20-unit row. For example, a
            // 14-unit line height gives a padding of 3.
            var value = measuredHeight <= InfoRowHeightPx
                ? Ellipsis(Text($"txt{idPrefix}Value{number}", currentX + (labelled ? 94 : 8), currentY, valueWidth, InfoRowHeightPx, doc[field.Key], font, valueInk, HorzAlign.Left, !labelled && field.Key == "PartyAddress" ? VertAlign.Top : VertAlign.Center))
                : Text($"txt{idPrefix}Value{number}", currentX + (labelled ? 94 : 8), currentY, valueWidth,
                    measuredHeight, doc[field.Key], font, valueInk, HorzAlign.Left, VertAlign.Top, (2, (int)Math.Max(0f, (InfoRowHeightPx - LineHeight(font)) / 2), 2, 0));
            value.Trimming = StringTrimming.EllipsisCharacter;
            band.Objects.Add(value);
            if (labelled)
            {
                // A field's own labels take precedence over the catalogue's defaults for its key.
                var (englishDefault, arabicDefault) = InvoiceFieldCatalog.DefaultLabel(field.Key, doc);
                band.Objects.Add(Ellipsis(Text($"txt{idPrefix}LabelEn{number}", currentX + 8, currentY, 86, 20,
                    field.LabelEn ?? englishDefault,
                    Font(theme.FontEn, 8.5f), muted, HorzAlign.Left, VertAlign.Center)));
                if (doc.Bilingual)
                {
                    band.Objects.Add(Ellipsis(Rtl(Text($"txt{idPrefix}LabelAr{number}", currentX + cellWidth - 86, currentY, 80, 20,
                        field.LabelAr ?? arabicDefault,
                        Font(theme.FontAr, 8.5f), muted, ReverseAlign(HorzAlign.Right), VertAlign.Center))));
                }
            }
        }
    }

    /// <summary>Top inset of a box's rows: room for the heading strip when headings are shown.</summary>
    private static float ContentInsetPx(InvoiceDesign design) => design.Info.ShowHeadings ? 24 : 2;

    /// <summary>Accounts for <see cref="ContentInsetPx"/> plus each row's tallest cell.</summary>
    private static float CareInfoHeight(IReadOnlyList<InfoField> fields, int columnCount, bool labelled, bool party,
        float totalWidth, InvoiceDesign design, InvoiceDocument doc)
    {
        // An empty field list has no rows, so the box is only as tall as its heading inset.
        var rows = CareRowHeights(fields, columnCount, labelled, party, totalWidth, design, doc);
        return ContentInsetPx(design) + rows.Sum();
    }

    private static float[] CareRowHeights(IReadOnlyList<InfoField> fields, int columnCount, bool labelled, bool party,
        float totalWidth, InvoiceDesign design, InvoiceDocument doc)
    {
        // The row count is rounded up: 5 fields in 2 columns give 3 rows. Each row's height is its
        // tallest cell.
        var rows = new float[(fields.Count + columnCount - 1) / columnCount];
        // The value width is worked out the same way as in CareInfoBox, with Gutter applied to the
        // per-column width, so measured and drawn wrapping agree.
        var cellWidth = Gutter(totalWidth / columnCount, labelled);
        for (var index = 0; index < fields.Count; index++)
        {
            rows[index / columnCount] = Math.Max(rows[index / columnCount],
                CareRowHeight(fields[index], cellWidth, labelled, party, design, doc));
        }
        return rows;
    }

    /// <summary>
    /// Row height: the single-line height for short values, or the wrapped height (at most
    /// <see cref="MaxInfoLines"/> lines) for longer ones.
    /// </summary>
    private static float CareRowHeight(InfoField field, float width, bool labelled, bool party,
        InvoiceDesign design, InvoiceDocument doc)
    {
        // The reference value always gets a single row whatever its length, and CareInfoBox
        // ellipsises it.
        if (field.Key == "ReferenceDisplay")
        {
            return InfoRowHeightPx;
        }
        var (font, _) = CareField(field, labelled, party, design);
        return CareTextHeight(doc[field.Key], width, font);
    }

    /// <summary>Value width inside a cell, less the caption area when labels are shown.</summary>
    private static float Gutter(float width, bool labelled) => width - (labelled ? 180f : 16f);

    private static float CareTextHeight(string? value, float width, System.Drawing.Font font)
    {
        // Blank text, or a width of zero or less after the gutter, counts as one row, so narrow
        // boxes still get a height.
        if (string.IsNullOrWhiteSpace(value) || width <= 0) return InfoRowHeightPx;
        // The static Graphics is shared between callers, so each measurement runs under a lock on
        // it.
        lock (MeasureCanvas)
        {
            var lineHeight = LineHeight(font);
            // Lines are counted in a very tall box 4 units narrower than the cell, then clamped to
            // 1..3. For example, 2 lines at a 14.6 line height give ceil(29.2 + 6) = 36.
            MeasureCanvas.MeasureString(value, font,
                new SizeF(Math.Max(1, width - 4), 10000), StringFormat.GenericDefault,
                out _, out var lines);
            lines = Math.Clamp(lines, 1, MaxInfoLines);
            return lines == 1 ? InfoRowHeightPx : (float)Math.Ceiling(lines * lineHeight + CareTextPaddingY);
        }
    }

    private static float LineHeight(System.Drawing.Font font)
    {
        lock (MeasureCanvas)
        {
            return font.GetHeight(MeasureCanvas);
        }
    }

    /// <summary>
    /// A 1×1 bitmap supplies a Graphics that font heights and string sizes are measured against.
    /// </summary>
    private static readonly Graphics MeasureCanvas = Graphics.FromImage(new Bitmap(1, 1));
    /// <summary>
    /// Matches "{Name}" placeholders made of word characters. The name in group 1 is looked up on
    /// the document.
    /// </summary>
    private static readonly Regex Placeholder = new("\\{(\\w+)\\}", RegexOptions.Compiled);
    private const float CareTextPaddingY = 6;

    /// <summary>
    /// Picks the font and ink for a value. CareRowHeight and CareInfoBox both call it, so the font
    /// used for measuring is the font used for drawing.
    /// </summary>
    private static (System.Drawing.Font Font, System.Drawing.Color Ink) CareField(InfoField field, bool labelled, bool party, InvoiceDesign design)
    {
        var theme = design.Theme;
        var ink = Color(theme.TextColor);
        if (party)
        {
            if (field.Key == "PartyName")
                return (Font(theme.FontAr, labelled ? 9f : 10f, bold: true), ink);
            if (field.Key == "PartyAddress")
                return (Font(theme.FontAr, 8.5f), ink);
            return (Font(theme.FontEn, field.Key == "PartyVat" ? 9f : 8.5f), ink);
        }

        var reference = field.Key == "ReferenceDisplay";
        return (Font(theme.FontEn, reference ? 7.5f : 9f, bold: !reference), ink);
    }

    private static float PillsInfo(ReportTitleBand band, InvoiceDesign design, InvoiceDocument doc,
        float y, float width, System.Drawing.Color muted, System.Drawing.Color line)
    {
        var info = design.Info;
        var theme = design.Theme;
        var ink = Color(theme.TextColor);
        var fill = Color(theme.PanelColor);
        var number = 0;
        // Lays out one set of pills in a grid and returns the bottom of its last row. An empty set
        // returns the y it was given, so the caller can tell that nothing was drawn.
        float Row(IReadOnlyList<InfoField> fields, int columns, float currentY)
        {
            if (fields.Count == 0) return currentY;
            columns = Math.Clamp(columns, 1, 6);
            // Pills share the width with 6-unit gaps: 700 units across 4 pills gives (700 − 18) /
            // 4 = 170.5 each. Rows are 42 apart, each holding a 36-unit pill.
            var pillWidth = (width - 6 * (columns - 1)) / columns;
            var rowY = currentY;
            for (var index = 0; index < fields.Count; index++)
            {
                // The counter is shared by both calls to Row, so the names of party pills continue
                // after the document pills and do not clash.
                number++;
                var x = index % columns * (pillWidth + 6);
                rowY = currentY + index / columns * 42;
                var field = fields[index];
                band.Objects.Add(new ShapeObject
                {
                    Name = $"pill{number}",
                    Bounds = new RectangleF(x, rowY, pillWidth, 36),
                    Shape = ShapeKind.RoundRectangle,
                    Curve = 4,
                    Fill = new SolidFill(fill),
                    Border = { Color = line },
                });
                var (englishLabel, arabicLabel) = InvoiceFieldCatalog.DefaultLabel(field.Key, doc);
                band.Objects.Add(Ellipsis(Text($"txtPillEn{number}", x + 8, rowY + 2, pillWidth / 2 - 8, 14,
                    field.LabelEn ?? englishLabel,
                    Font(theme.FontEn, 7f), muted, HorzAlign.Left, VertAlign.Top)));
                if (doc.Bilingual)
                {
                    band.Objects.Add(Ellipsis(Rtl(Text($"txtPillAr{number}", x + pillWidth / 2, rowY + 2, pillWidth / 2 - 8, 14,
                        field.LabelAr ?? arabicLabel,
                        Font(theme.FontAr, 7f), muted, ReverseAlign(HorzAlign.Right), VertAlign.Top))));
                }
                band.Objects.Add(Ellipsis(Text($"txtPillValue{number}", x + 6, rowY + 15, pillWidth - 12, 19, doc[field.Key],
                    Font(field.Key == "PartyName" ? theme.FontAr : theme.FontEn,
                        field.Key == "ReferenceDisplay" ? 7.5f : 9f, bold: true),
                    ink, HorzAlign.Center, VertAlign.Center)));
            }
            return rowY + 36;
        }

        // Document pills use the design's per-row count. Party pills always use 2 per row, with a
        // 6-unit gap only when a document row was drawn above.
        var next = Row(info.DocumentFields, info.PillsPerRow, y);
        if (info.PartyFields.Count > 0)
        {
            if (next > y) next += 6;
            next = Row(info.PartyFields, 2, next);
        }
        return next;
    }

    /// <summary>Adds the optional QR, the totals rows (grid or stack) and the amount in words; returns the next free y.</summary>
    private static float TotalsBlock(BandBase band, InvoiceDesign design, InvoiceDocument doc, float width, float y,
        bool showQr, float qrSize, System.Drawing.Color muted, System.Drawing.Color line,
        System.Drawing.Color accent, System.Drawing.Color accentText)
    {
        var theme = design.Theme;
        var totals = design.Totals;
        var ink = Color(theme.TextColor);
        var grid = totals.Style == TotalsStyle.Grid;
        // Amount-in-words beside the rows needs the grid style and a bilingual document. That
        // words column takes the space right of the QR, so the QR captions are left out.
        var wordsBeside = grid && totals.WordsBesideRows && doc.Bilingual;
        var qrBottom = y;
        if (showQr)
        {
            band.Objects.Add(Picture("picQr", 0, y, qrSize, qrSize, QrPng(doc.QrPayload!)));
            if (!wordsBeside)
            {
                var captionX = qrSize + 10;
                if (doc.Bilingual)
                {
                    // The captions sit beside the QR at fixed offsets: Arabic at +26, English at
                    // +44 and the status line at +66. The status text may grow.
                    band.Objects.Add(Rtl(Text("txtQrAr", captionX, y + 26, 230, 18, totals.QrCaptionAr,
                        Font(theme.FontAr, 8.5f, bold: true), ink, ReverseAlign(HorzAlign.Left), VertAlign.Top)));
                }
                band.Objects.Add(Text("txtQrEn", captionX, y + 44, 230, 18, totals.QrCaptionEn,
                    Font(theme.FontEn, 8.5f), ink, HorzAlign.Left, VertAlign.Top));
                if (totals.ShowComplianceStatus && !string.IsNullOrWhiteSpace(doc["ZatcaStatusLine"]))
                {
                    var status = Text("txtZatcaStatus", captionX, y + 66, 260, 48, doc["ZatcaStatusLine"],
                        Font(theme.FontEn, 7.5f), muted, HorzAlign.Left, VertAlign.Top);
                    status.CanGrow = true;
                    band.Objects.Add(status);
                }
            }
            qrBottom = y + qrSize;
        }
        if (!totals.Show)
        {
            // With totals hidden, only the QR's height counts, which is y itself when there is no
            // QR.
            return qrBottom;
        }

        IEnumerable<InvoiceTotalRow> selected;
        if (totals.Rows.Count != 0)
        {
            // Design row keys choose the rows and their order, and keys with no matching document
            // total are dropped. An empty key list shows every document total in the document's
            // order.
            selected = totals.Rows
                .Select(key => doc.Totals.FirstOrDefault(t => t.Key == key))
                .Where(r => r != null)
                .Select(r => r!);
        }
        else
        {
            selected = doc.Totals;
        }
        var rows = selected.ToList();
        // Optional rows are added after selection, so the second-currency row follows the grand
        // total only when the grand total was selected.
        AddOptionalRows(rows, totals, doc);

        var rowY = y;
        if (grid)
        {
            // The grid is right-aligned: a 110-unit value cell at the right edge and a 200-unit
            // label cell before it. The Arabic label overlays the right half of that label cell.
            var valueX = width - 110;
            var labelX = valueX - 200;
            var wordsX = showQr ? qrSize + 10 : 0f;
            var currency = string.IsNullOrWhiteSpace(doc["CurrencyCode"]) ? "SAR" : doc["CurrencyCode"];
            var index = 0;
            foreach (var row in rows)
            {
                index++;
                var bold = row.IsGrand;
                var rowFill = row.IsGrand ? Color(theme.PanelColor) : System.Drawing.Color.Transparent;
                var label = Text($"txtT{index}En", labelX, rowY, 200, 22, row.LabelEn, Font(theme.FontEn, 8.5f, bold), ink,
                    HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0), false);
                label.Border.Lines = BorderLines.All;
                label.Border.Color = line;
                if (row.IsGrand)
                {
                    label.Fill = new SolidFill(rowFill);
                }
                band.Objects.Add(label);
                if (doc.Bilingual)
                {
                    band.Objects.Add(Rtl(Text($"txtT{index}Ar", labelX + 100, rowY, 100, 22, row.LabelAr, Font(theme.FontAr, 8f, bold), ink,
                        ReverseAlign(HorzAlign.Right), VertAlign.Center, (2, 0, 6, 0), false)));
                }
                var value = Text($"txtT{index}Value", valueX, rowY, 110, 22, row.Value, Font(theme.FontEn, 9f, bold: true), ink,
                    HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false);
                value.Border.Lines = BorderLines.All;
                value.Border.Color = line;
                if (row.IsGrand)
                {
                    value.Fill = new SolidFill(rowFill);
                }
                band.Objects.Add(value);
                // The words column runs from past the QR to the label cell, and only if that space
                // is over 60 units. Rows without an amount get an empty bordered cell.
                if (wordsBeside && labelX - wordsX > 60)
                {
                    var words = row.Amount is { } amount ? AmountInWords.Arabic(amount, currency) : "";
                    var wordsCell = Ellipsis(Rtl(Text($"txtT{index}Words", wordsX, rowY, labelX - wordsX, 22, words,
                        Font(theme.FontAr, 7.5f), muted, ReverseAlign(HorzAlign.Right), VertAlign.Center, (4, 0, 4, 0))));
                    wordsCell.Border.Lines = BorderLines.All;
                    wordsCell.Border.Color = line;
                    band.Objects.Add(wordsCell);
                }
                rowY += 22;
            }
        }
        else
        {
            // The stacked block is 320 units wide at the right: English label 100, Arabic label
            // 100, value 120.
            var left = width - 200 - 120;
            var afterGrand = false;
            var index = 0;
            foreach (var row in rows)
            {
                index++;
                if (row.IsGrand)
                {
                    // The grand row is 28 units with an accent bar. It is set 4 units apart from
                    // the rows before it (unless it is first) and the rows after it.
                    if (index > 1) rowY += 4;
                    band.Objects.Add(Rect("barGrand", left, rowY, 320, 28, accent));
                    band.Objects.Add(Filled(Text("txtGrandEn", left, rowY, 100, 28, row.LabelEn, Font(theme.FontEn, 11f, bold: true), accentText,
                        HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0)), accent));
                    if (doc.Bilingual)
                    {
                        band.Objects.Add(Filled(Rtl(Text("txtGrandAr", left + 100, rowY, 100, 28, row.LabelAr, Font(theme.FontAr, 10f, bold: true), accentText,
                            ReverseAlign(HorzAlign.Right), VertAlign.Center, wrap: false)), accent));
                    }
                    band.Objects.Add(Filled(Text("txtGrandValue", left + 200, rowY, 120, 28, row.Value, Font(theme.FontEn, 11f, bold: true), accentText,
                        HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false), accent));
                    rowY += 28;
                    afterGrand = true;
                }
                else
                {
                    if (afterGrand)
                    {
                        rowY += 4;
                        afterGrand = false;
                    }
                    band.Objects.Add(Underlined(Text($"txtT{index}En", left, rowY, 100, 22, row.LabelEn, Font(theme.FontEn, 9f), muted,
                        HorzAlign.Left, VertAlign.Center, (6, 0, 2, 0)), line));
                    if (doc.Bilingual)
                    {
                        band.Objects.Add(Underlined(Rtl(Text($"txtT{index}Ar", left + 100, rowY, 100, 22, row.LabelAr, Font(theme.FontAr, 8f), muted,
                            ReverseAlign(HorzAlign.Right), VertAlign.Center, wrap: false)), line));
                    }
                    band.Objects.Add(Underlined(Text($"txtT{index}Value", left + 200, rowY, 120, 22, row.Value, Font(theme.FontEn, 9f, bold: true), ink,
                        HorzAlign.Right, VertAlign.Center, (2, 0, 6, 0), false), line));
                    rowY += 22;
                }
            }
        }
        // The words lines start below whichever is lower, the QR or the last totals row.
        rowY = Math.Max(rowY, qrBottom);

        var wordsAr = doc["AmountInWordsAr"];
        var wordsEn = doc["AmountInWordsEn"];
        // The Arabic words line also needs a bilingual document. Either line is skipped when its
        // text is blank.
        var showWordsAr = totals.AmountInWords is WordsLine.Arabic or WordsLine.Both
            && doc.Bilingual && !string.IsNullOrWhiteSpace(wordsAr);
        var showWordsEn = totals.AmountInWords is WordsLine.English or WordsLine.Both
            && !string.IsNullOrWhiteSpace(wordsEn);
        if (showWordsAr || showWordsEn)
        {
            rowY += 6;
            if (showWordsAr)
            {
                var wordsArCell = Rtl(Text("txtWordsAr", 0, rowY, width, 20, "المبلغ كتابةً: " + wordsAr, Font(theme.FontAr, 9f, bold: true), ink,
                    ReverseAlign(HorzAlign.Right), VertAlign.Center, (6, 0, 6, 0)));
                wordsArCell.Border.Lines = BorderLines.All;
                wordsArCell.Border.Color = line;
                band.Objects.Add(wordsArCell);
                rowY += 20;
            }
            if (showWordsEn)
            {
                var wordsEnCell = Text("txtWordsEn", 0, rowY, width, 20, "Amount in words: " + wordsEn, Font(theme.FontEn, 8.5f, bold: true), ink,
                    HorzAlign.Left, VertAlign.Center, (6, 0, 6, 0));
                wordsEnCell.Border.Lines = BorderLines.All;
                wordsEnCell.Border.Color = line;
                band.Objects.Add(wordsEnCell);
                rowY += 20;
            }
        }
        return rowY;
    }

    /// <summary>Adds the second-currency total after the grand total and the customer balance rows.</summary>
    public static void AddOptionalRows(List<InvoiceTotalRow> rows, TotalsOptions tot, InvoiceDocument doc)
    {
        // The second-currency row is added only with a code, a positive rate and a grand row that
        // has an amount. It goes directly after the grand row.
        var grandIndex = rows.FindIndex(r => r.IsGrand);
        if (!string.IsNullOrWhiteSpace(tot.SecondCurrencyCode) && tot.SecondCurrencyRate > 0d && grandIndex >= 0
            && rows[grandIndex].Amount is { } grand)
        {
            var code = tot.SecondCurrencyCode!.Trim().ToUpperInvariant();
            // The conversion rounds half away from zero to 2 places. For example, 115.00 × 0.2667
            // = 30.6705 becomes 30.67, shown as the trimmed upper-case code followed by "30.67".
            var converted = Math.Round(grand * (decimal)tot.SecondCurrencyRate, 2, MidpointRounding.AwayFromZero);
            rows.Insert(grandIndex + 1, new InvoiceTotalRow("SecondCurrency", "Total in " + code, "الإجمالي بـ " + code,
                code + " " + converted.ToString("N2"), false) { Amount = converted });
        }
        // The three balance rows are added at the end as a set, and only when a balance-after
        // value exists. Their values are taken as the document already formatted them.
        if (tot.ShowCustomerBalance && !string.IsNullOrWhiteSpace(doc["BalanceAfter"]))
        {
            rows.Add(new InvoiceTotalRow("BalanceBefore", "Old balance", "الرصيد السابق", doc["BalanceBefore"], false));
            rows.Add(new InvoiceTotalRow("ThisBill", "This invoice", "هذه الفاتورة", doc["ThisBill"], false));
            rows.Add(new InvoiceTotalRow("BalanceAfter", "Balance now", "الرصيد الحالي", doc["BalanceAfter"], false));
        }
    }

    /// <summary>
    /// Fixed modes always print their word. Custom prints the trimmed design text. Automatic checks
    /// cancelled before paid, so a paid but cancelled invoice reads "CANCELLED". Every other case
    /// yields "" and no watermark.
    /// </summary>
    public static string WatermarkText(InvoiceDesign design, InvoiceDocument doc) => design.Page.Watermark switch
    {
        WatermarkMode.Paid => "PAID",
        WatermarkMode.Copy => "COPY",
        WatermarkMode.Draft => "DRAFT",
        WatermarkMode.Cancelled => "CANCELLED",
        WatermarkMode.Custom => design.Page.WatermarkText.Trim(),
        WatermarkMode.Automatic when IsCancelled(doc) => "CANCELLED",
        WatermarkMode.Automatic when IsPaid(doc) => "PAID",
        _ => "",
    };

    private static bool IsCancelled(InvoiceDocument doc)
        => doc["Status"].Equals("Cancelled", StringComparison.OrdinalIgnoreCase) || doc["TitleEn"].Contains("(VOID)");

    /// <summary>Paid when the first payment covers a positive grand total.</summary>
    private static bool IsPaid(InvoiceDocument doc)
    {
        // Only the first payment row ("P1") is compared. A grand total of 100 with P1 100 counts
        // as paid; P1 60 does not. A grand total of zero or a missing amount is never paid.
        var grand = doc.Totals.FirstOrDefault(t => t.IsGrand)?.Amount;
        var paid = doc.Totals.FirstOrDefault(t => t.Key == "P1")?.Amount;
        if (grand is { } total && total > 0m && paid is { } amount)
        {
            return amount >= total;
        }
        return false;
    }

    private static string Get(Dictionary<string, string> line, string key)
        => line.TryGetValue(key, out var value) ? value ?? "" : "";

    private static string Category(Dictionary<string, string> line)
        => !string.IsNullOrWhiteSpace(Get(line, "Category")) ? Get(line, "Category").Trim() : FallbackCategoryName;

    private static decimal LineAmount(Dictionary<string, string> line)
    {
        // The invariant numeric field is tried first: "1,234.50" parses to 1234.50. If that fails,
        // the display text goes through AmountInWords.Parse, and a null result counts as 0.
        if (decimal.TryParse(Get(line, "TotalNumber"), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            return amount;
        }
        return AmountInWords.Parse(Get(line, "TotalDisplay")).GetValueOrDefault();
    }

    /// <summary>
    /// Item name with the batch, bonus and weight parts appended, unless those have columns
    /// of their own.
    /// </summary>
    private static string ItemName(Dictionary<string, string> src, ICollection<string> columnKeys)
    {
        // Lines without a base name keep their plain ItemName. Otherwise each suffix part is
        // appended only when the table does not show that detail in its own column.
        var name = Get(src, "NameBase");
        if (string.IsNullOrEmpty(name)) return Get(src, "ItemName");
        // The batch part is left off when either the BatchNo or the Expiry column is present.
        if (!columnKeys.Contains("BatchNo") && !columnKeys.Contains("Expiry")) name += Get(src, "NameBatchPart");
        if (!columnKeys.Contains("BonusQty")) name += Get(src, "NameBonusPart");
        if (!columnKeys.Contains("Weight")) name += Get(src, "NameWeightPart");
        return name;
    }

    /// <summary>Fixed two-decimal format for the running totals.</summary>
    private static NumberFormat AmountFormat() => new()
    {
        UseLocale = false,        // otherwise FastReport applies the thread culture's separators
        DecimalDigits = 2,
        DecimalSeparator = ".",
        GroupSeparator = ",",
        NegativePattern = 1,
    };

    /// <summary>Adds bank details, terms, the extra image, signatures and the generated/printed notes; returns the next free y.</summary>
    private static float FooterBlocks(BandBase band, InvoiceDesign design, InvoiceDocument doc, float width, float y,
        bool showQr, float qrSize, System.Drawing.Color muted, System.Drawing.Color line)
    {
        // Stacks the footer blocks from y in order: bank (beside the QR when there is one), terms,
        // extra image, signatures, then the generated and printed notes. Each block advances next
        // only when it drew something.
        var theme = design.Theme;
        var footer = design.Footer;
        var ink = Color(theme.TextColor);
        var next = y;
        if (showQr)
        {
            band.Objects.Add(Picture("picQr", 0, next, qrSize, qrSize, QrPng(doc.QrPayload!)));
            var bankBottom = TextPair(band, theme, doc, width, "Bank", footer.BankDetailsEn, footer.BankDetailsAr, qrSize + 12, next, 8.5f, ink);
            // With a QR, the next block starts below whichever is lower, the QR or the bank text
            // beside it, plus 8.
            next = Math.Max(next + qrSize, bankBottom) + 8;
        }
        else
        {
            var bankBottom = TextPair(band, theme, doc, width, "Bank", footer.BankDetailsEn, footer.BankDetailsAr, 0, next, 8.5f, ink);
            // TextPair returns y unchanged when both texts are blank. Comparing against next skips
            // the 8-unit gap for missing bank details or terms.
            if (bankBottom > next)
            {
                next = bankBottom + 8;
            }
        }
        var termsBottom = TextPair(band, theme, doc, width, "Terms", footer.TermsEn, footer.TermsAr, 0, next, 8f, muted);
        if (termsBottom > next)
        {
            next = termsBottom + 8;
        }
        var extra = DataUri(footer.ExtraImageBase64);
        if (extra != null)
        {
            var extraWidth = (float)footer.ExtraImageWidthPx;
            var extraHeight = (float)footer.ExtraImageHeightPx;
            // The extra image is centred horizontally at its configured size.
            band.Objects.Add(Picture("picExtra", (width - extraWidth) / 2, next, extraWidth, extraHeight, extra));
            next += extraHeight + 8;
        }
        var signatures = footer.Signatures
            .Where(s => !string.IsNullOrWhiteSpace(s.En) || !string.IsNullOrWhiteSpace(s.Ar))
            .ToList();
        if (signatures.Count > 0)
        {
            // Signatures share the width equally. Each gets a rule inset 20 units on both sides at
            // +34 and a caption under it at +37. The block then advances 58.
            var slotWidth = width / signatures.Count;
            for (var index = 0; index < signatures.Count; index++)
            {
                var left = index * slotWidth;
                var signature = signatures[index];
                band.Objects.Add(Rect($"barSign{index + 1}", left + 20, next + 34, slotWidth - 40, 1, line));
                // Bilingual signatures join both captions with " / ", or show Arabic alone when
                // English is blank. Otherwise only English is shown.
                var caption = doc.Bilingual && !string.IsNullOrWhiteSpace(signature.Ar)
                    ? string.IsNullOrWhiteSpace(signature.En) ? signature.Ar : signature.En + "  /  " + signature.Ar
                    : signature.En;
                band.Objects.Add(Text($"txtSign{index + 1}", left, next + 37, slotWidth, 16, caption,
                    Font(theme.FontAr, 8.5f, bold: true), ink, HorzAlign.Center, VertAlign.Top));
            }
            next += 58;
        }
        if (footer.ShowComputerGenerated)
        {
            TextPair(band, theme, doc, width, "Generated", "This is a computer generated invoice and needs no signature.",
                "هذه فاتورة صادرة إلكترونياً ولا تحتاج إلى توقيع.", 0, next, 7.5f, muted);
            next += 18;
        }
        if (footer.ShowPrintedAt)
        {
            var printedAt = doc["PrintedAt"];
            if (string.IsNullOrWhiteSpace(printedAt))
            {
                // Without a stored print time, the local time at build is used.
                printedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }
            TextPair(band, theme, doc, width, "Printed", "Printed: " + printedAt, "تاريخ الطباعة: " + printedAt, 0, next, 7.5f, muted);
            next += 18;
        }
        return next;
    }

    /// <summary>Adds an English and (when bilingual) an Arabic text side by side; returns the next free y.</summary>
    private static float TextPair(BandBase band, ThemeOptions theme, InvoiceDocument doc, float width, string prefix,
        string? en, string? ar, float x, float y, float sizePt, System.Drawing.Color color)
    {
        // Non-bilingual documents drop the Arabic text, so a lone Arabic text never prints on
        // them.
        ar = doc.Bilingual ? ar ?? "" : "";
        en ??= "";
        if (string.IsNullOrWhiteSpace(en) && string.IsNullOrWhiteSpace(ar))
        {
            return y;
        }
        var available = width - x;
        var both = !string.IsNullOrWhiteSpace(en) && !string.IsNullOrWhiteSpace(ar);
        // With both texts, each column is half the space minus 6, and Arabic starts 6 units past
        // the middle. A single text takes the whole space from x.
        var columnWidth = both ? available / 2 - 6 : available;
        // The height is the longer text's estimated line count × (size + 6) + 4. For example, 3
        // lines at 8.5 pt give 47.5.
        var height = Math.Max(EstimateLines(en, columnWidth, sizePt), EstimateLines(ar, columnWidth, sizePt)) * (sizePt + 6) + 4;
        if (!string.IsNullOrWhiteSpace(en))
        {
            band.Objects.Add(Text("txt" + prefix + "En", x, y, columnWidth, height, en,
                Font(theme.FontEn, sizePt), color, HorzAlign.Left, VertAlign.Top));
        }
        if (!string.IsNullOrWhiteSpace(ar))
        {
            band.Objects.Add(Rtl(Text("txt" + prefix + "Ar", both ? x + available / 2 + 6 : x, y, columnWidth, height, ar,
                Font(theme.FontAr, sizePt), color, ReverseAlign(HorzAlign.Right), VertAlign.Top)));
        }
        return y + height;
    }

    /// <summary>Rough line count of a text at the given width and font size.</summary>
    private static int EstimateLines(string text, float width, float sizePt)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // About width / (0.75 × size) characters fit per line, with at least 10. For 300 units at
        // 8 pt that is 50, so a 120-character paragraph counts as 3 lines.
        var charsPerLine = Math.Max(10, (int)(width / (sizePt * 0.75f)));
        // Each line break starts a new line, and every piece counts as at least one line, empty
        // ones included.
        return text.Replace("\r\n", "\n").Split('\n').Sum(l => Math.Max(1, (l.Length + charsPerLine - 1) / charsPerLine));
    }

    /// <summary>Splits the width between the columns in proportion to their weights; the last column takes the remainder.</summary>
    private static IEnumerable<(ItemColumn column, float x, float width)> Columns(List<ItemColumn> columns, float totalWidth)
    {
        // Weights below 1 count as 1. With width 700 and weights 1, 3, 1, the columns are 140, 420
        // and a remainder of 140.
        var totalWeight = columns.Sum(c => Math.Max(1d, c.Width));
        var x = 0f;
        for (var index = 0; index < columns.Count; index++)
        {
            // The last column takes whatever is left, so the float results always end exactly at
            // the total width.
            var columnWidth = index == columns.Count - 1
                ? totalWidth - x
                : (float)(Math.Max(1d, columns[index].Width) / totalWeight * totalWidth);
            yield return (columns[index], x, columnWidth);
            x += columnWidth;
        }
    }

    /// <summary>
    /// Replaces {Field} placeholders with document values; a text with placeholders that all
    /// resolve to blanks becomes empty.
    /// </summary>
    private static string Resolve(string? template, InvoiceDocument doc)
    {
        if (string.IsNullOrEmpty(template))
        {
            return "";
        }
        var hasPlaceholder = false;
        var anyFilled = false;
        // The callback records whether any placeholder was seen and whether any of them resolved
        // to a non-blank value. For example, "VAT {VatNo}" with a blank VatNo gives "", and text
        // without placeholders comes back unchanged.
        var resolved = Placeholder.Replace(template, match =>
        {
            hasPlaceholder = true;
            var value = doc[match.Groups[1].Value];
            if (!string.IsNullOrWhiteSpace(value))
            {
                anyFilled = true;
            }
            return value;
        });
        return !hasPlaceholder || anyFilled ? resolved : "";
    }

    /// <summary>
    /// Creates a text object with expressions off, so brackets inside document values print as-is.
    /// Callers that bind "[Lines.X]" or "[RunningTotal]" turn expressions back on.
    /// </summary>
    private static TextObject Text(string name, float x, float y, float width, float height, string? text,
        System.Drawing.Font font, System.Drawing.Color color, HorzAlign horz, VertAlign vert,
        (int Left, int Top, int Right, int Bottom)? padding = default, bool wrap = true)
    {
        var textObject = new TextObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
            Text = text ?? "",
            Font = font,
            TextColor = color,
            HorzAlign = horz,
            VertAlign = vert,
            WordWrap = wrap,
            AllowExpressions = false,
        };
        if (padding is { } p)
        {
            textObject.Padding = new System.Windows.Forms.Padding(p.Left, p.Top, p.Right, p.Bottom);
        }
        return textObject;
    }

    private static TextObject Ellipsis(TextObject text)
    {
        // Wrapping is turned off so long text stays on one line and is cut with an ellipsis.
        text.WordWrap = false;
        text.Trimming = StringTrimming.EllipsisCharacter;
        return text;
    }

    private static TextObject Rtl(TextObject text)
    {
        text.RightToLeft = true;
        return text;
    }

    private static TextObject Filled(TextObject text, System.Drawing.Color fill)
    {
        text.Fill = new SolidFill(fill);
        return text;
    }

    private static TextObject Underlined(TextObject text, System.Drawing.Color line)
    {
        text.Border.Lines = BorderLines.Bottom;
        text.Border.Color = line;
        return text;
    }

    /// <summary>
    /// Swaps left and right and leaves every other alignment as it is. Arabic texts pass
    /// ReverseAlign(Right), which is Left, together with Rtl.
    /// </summary>
    private static HorzAlign ReverseAlign(HorzAlign align) => align switch
    {
        HorzAlign.Left => HorzAlign.Right,
        HorzAlign.Right => HorzAlign.Left,
        _ => align,
    };

    private static HorzAlign Align(ColumnAlign align) => align switch
    {
        ColumnAlign.Center => HorzAlign.Center,
        ColumnAlign.Right => HorzAlign.Right,
        _ => HorzAlign.Left,
    };

    private static ShapeObject Rect(string name, float x, float y, float width, float height, System.Drawing.Color fill)
    {
        var shape = new ShapeObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
            Fill = new SolidFill(fill),
        };
        // The border is removed, so the shape shows only as a filled area, such as bars and rules.
        shape.Border.Lines = BorderLines.None;
        return shape;
    }

    private static LineObject Line(string name, float x, float y, float width, float height, System.Drawing.Color color)
    {
        // A zero height gives a horizontal rule and a zero width gives a vertical one, as
        // CareInfoBox uses them.
        var line = new LineObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
        };
        line.Border.Color = color;
        return line;
    }

    private static ShapeObject Box(string name, float x, float y, float width, float height, System.Drawing.Color border)
    {
        var shape = new ShapeObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
        };
        shape.Border.Color = border;
        return shape;
    }

    private static PictureObject Picture(string name, float x, float y, float width, float height, byte[] bytes)
    {
        // The decoded image is copied into a new Bitmap before the stream is disposed, because
        // GDI+ images read from a stream depend on that stream staying open.
        using var stream = new System.IO.MemoryStream(bytes);
        using var image = System.Drawing.Image.FromStream(stream);
        return new PictureObject
        {
            Name = name,
            Bounds = new RectangleF(x, y, width, height),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            Image = new Bitmap(image),
        };
    }

    private static byte[] QrPng(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Medium error correction, rendered as a PNG at 10 pixels per module. The picture's Zoom
        // mode scales it to qrSize.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(10);
    }

    /// <summary>Decodes a base64 string or data URI; null when blank or not valid base64.</summary>
    private static byte[]? DataUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Everything up to the first comma is dropped, so "data:image/png;base64,<payload>" and a
        // bare base64 string decode the same way.
        var comma = value.IndexOf(',');
        try
        {
            return Convert.FromBase64String(comma >= 0 ? value.Substring(comma + 1) : value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static System.Drawing.Font Font(string family, float sizePt, bool bold = false)
        => new(family, sizePt, bold ? FontStyle.Bold : FontStyle.Regular);

    private static System.Drawing.Color Color(string html)
    {
        try
        {
            // Parses HTML colour strings such as "#1A2B3C" or named colours. Any failure gives
            // black.
            return ColorTranslator.FromHtml(html);
        }
        catch
        {
            return System.Drawing.Color.Black;
        }
    }

    /// <summary>
    /// Replaces every character outside letters, digits and underscore with "_", so keys become
    /// valid column and object names for FastReport expressions.
    /// </summary>
    private static string ColumnName(string key) => Regex.Replace(key, "[^A-Za-z0-9_]", "_");
}
