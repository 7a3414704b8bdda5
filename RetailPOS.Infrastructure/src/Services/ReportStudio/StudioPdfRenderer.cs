/*
 * Turns one report result, or a list of titled sections, into PDF bytes with QuestPDF. Render and
 * RenderPack both go to Build, which picks the page size, orientation, font size and accent colour
 * once for the whole document. It then lays out a header, each section's tables and a footer.
 * AddTables splits a result's rows into page segments and draws group headers, total rows and
 * styled data rows. Show and Label swap raw values for entries in the request's ValueLabels before
 * they are drawn.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Renders report studio results, single reports or report packs, to PDF.
/// </summary>
internal static class StudioPdfRenderer
{
    private const string Font = "Tahoma";

    /// <summary>
    /// A single result is wrapped as one section with an empty title and the request's headers, so
    /// it goes through the same layout as a pack.
    /// </summary>
    public static byte[] Render(StudioResultDto result, StudioPage page, StudioPrintRequestDto request)
        => Build([new StudioPackSectionResultDto(string.Empty, result, request.Headers)],
            page, request, newPagePerSection: false, showSectionTitles: false);

    public static byte[] RenderPack(IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPage page, StudioPrintRequestDto request, bool newPagePerSection)
        => Build(sections, page, request, newPagePerSection, showSectionTitles: true);

    private static byte[] Build(IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPage page, StudioPrintRequestDto request, bool newPagePerSection, bool showSectionTitles)
    {
        // The ??= assigns the Community license only when no license has been set yet, so a
        // license configured elsewhere is kept.
        QuestPDF.Settings.License ??= LicenseType.Community;

        // Automatic orientation turns wide column sets to landscape.
        var columns = sections.Count == 0 ? 0 : sections.Max(s => s.Result.Columns.Count);
        // Every section shares one page setup, so the widest section decides. In automatic mode, 9
        // columns, or widths summing to 12, give landscape; 8 columns of width 1 stay portrait.
        var width = sections.Count == 0 ? 0 : sections.Max(s => s.Result.Columns.Sum(c => c.Width));
        bool landscape = page.Orientation switch
        {
            StudioOrientation.Portrait => false,
            StudioOrientation.Landscape => true,
            _ => columns > 8 || width > 11
        };
        var size = page.Size switch
        {
            StudioPaperSize.A3 => PageSizes.A3,
            StudioPaperSize.A5 => PageSizes.A5,
            StudioPaperSize.Letter => PageSizes.Letter,
            StudioPaperSize.Legal => PageSizes.Legal,
            _ => PageSizes.A4
        };
        // A requested size of 20 becomes 16. Other sizes are offsets from this value, so at the
        // minimum of 5 the footer text is 3.5.
        float font = (float)Math.Clamp(page.FontSize, 5, 16);
        // Any colour that fails ValidColor falls back to the default accent.
        string accent = ValidColor(page.AccentColor) ?? "#1F4E79";

        return Document.Create(doc =>
        {
            doc.Page(p =>
            {
                p.Size(landscape ? size.Landscape() : size);
                // The margin is clamped to between 3 and 40 millimetres.
                p.Margin((float)Math.Clamp(page.MarginMm, 3, 40), Unit.Millimetre);
                p.DefaultTextStyle(t => t.FontFamily(Font).FontSize(font));
                if (request.RightToLeft) p.ContentFromRightToLeft();

                p.Header().PaddingBottom(6).Column(col =>
                {
                    if (page.ShowShopName && !string.IsNullOrWhiteSpace(request.ShopName))
                        col.Item().Text(request.ShopName).FontSize(font + 2).SemiBold();
                    // A non-blank page title takes priority over the request title.
                    col.Item().Text(string.IsNullOrWhiteSpace(page.Title) ? request.Title : page.Title)
                        .FontSize(font + 6).Bold().FontColor(accent);
                    if (!string.IsNullOrWhiteSpace(page.Subtitle))
                        col.Item().Text(page.Subtitle).FontSize(font + 1);
                    if (page.ShowFilters && !string.IsNullOrWhiteSpace(request.FilterLine))
                        col.Item().Text(request.FilterLine).FontSize(font - 0.5f)
                            .FontColor(Colors.Grey.Darken1);
                    if (!string.IsNullOrWhiteSpace(page.HeaderText))
                        col.Item().PaddingTop(2).Text(page.HeaderText).FontSize(font);
                });

                p.Content().Column(content =>
                {
                    for (int si = 0; si < sections.Count; si++)
                    {
                        var section = sections[si];
                        // Page breaks go only between sections, never before the first one.
                        if (si > 0 && newPagePerSection) content.Item().PageBreak();
                        content.Item().Column(block =>
                        {
                            // EnsureSpace(90) moves the title to the next page when less than 90
                            // points remain, so a title is not left alone at the bottom of a page.
                            // The first section gets no top padding.
                            if (showSectionTitles && !string.IsNullOrWhiteSpace(section.Title))
                                block.Item().EnsureSpace(90)
                                    .PaddingTop(si == 0 ? 0 : 10).PaddingBottom(4)
                                    .Text(section.Title).FontSize(font + 3).Bold()
                                    .FontColor(accent);
                            AddTables(block, section.Result, section.Headers, page, request, font, accent);
                        });
                    }
                });

                p.Footer().Column(col =>
                {
                    if (!string.IsNullOrWhiteSpace(page.FooterText))
                        col.Item().PaddingBottom(2).Text(page.FooterText).FontSize(font - 1);
                    col.Item().Row(row =>
                    {
                        // The empty string still fills the left half of the row, which keeps the
                        // page numbers in the right half. The timestamp uses the machine's local
                        // time.
                        row.RelativeItem().Text(page.ShowPrintedAt
                                ? $"{request.PrintedLabel}: {DateTime.Now:dd-MMM-yyyy HH:mm}"
                                : "")
                            .FontSize(font - 1.5f).FontColor(Colors.Grey.Darken1);
                        // QuestPDF fills in the current and total page numbers during layout. With
                        // a PageLabel of "Page", this reads "Page 2 / 5".
                        if (page.ShowPageNumbers)
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.DefaultTextStyle(s => s.FontSize(font - 1.5f).FontColor(Colors.Grey.Darken1));
                                t.Span(request.PageLabel + " ");
                                t.CurrentPageNumber();
                                t.Span(" / ");
                                t.TotalPages();
                            });
                    });
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Draws one result as one or more tables into the given column. Its header and body styling
    /// comes from the section headers, the page options and the accent colour.
    /// </summary>
    private static void AddTables(ColumnDescriptor content, StudioResultDto result,
        IReadOnlyList<string> headers, StudioPage page, StudioPrintRequestDto request, float font,
        string accent)
    {
        var columns = result.Columns;
        Action<TableColumnsDefinitionDescriptor> columnsDef = def =>
        {
            // Columns are sized relative to each other, and a floor of 0.3 keeps zero or negative
            // widths from collapsing a column.
            foreach (var c in columns) def.RelativeColumn((float)Math.Max(0.3, c.Width));
        };
        Action<TableCellDescriptor> header = h =>
        {
            for (int i = 0; i < columns.Count; i++)
            {
                // Headers are matched to columns by position, and the column key is used when the
                // headers list is shorter.
                var cell = h.Cell().Background(accent).Padding(3);
                (StudioIsNumeric(columns[i]) ? cell.AlignRight() : cell).Text(
                    i < headers.Count ? headers[i] : columns[i].Key)
                    .SemiBold().FontColor(Colors.White);
            }
        };

        // Segmentation starts with one empty list. A PageBreakBefore row opens a new list only
        // when the current one has rows, so a flagged first row creates no empty table. Rows A,
        // B(break), C(break) give [A], [B], [C].
        var seg = new List<List<StudioRowOutDto>> { new() };
        foreach (var row in result.Rows)
        {
            if (row.PageBreakBefore && seg[^1].Count > 0) seg.Add([]);
            seg[^1].Add(row);
        }
        for (int sg = 0; sg < seg.Count; sg++)
        {
            // Each segment becomes its own table after a page break, with its own header.
            if (sg > 0) content.Item().PageBreak();
            content.Item().Table(table =>
            {
                table.ColumnsDefinition(columnsDef);
                table.Header(header);
                bool odd = false;
                foreach (var row in seg[sg])
                {
                    // Group headers span every column and are indented 8 points per level, so
                    // level 2 gets 19 points. They also restart the zebra striping.
                    if (row.Kind == StudioRowKind.GroupHeader)
                    {
                        table.Cell().ColumnSpan((uint)columns.Count).Background(Colors.Grey.Lighten3)
                            .PaddingVertical(3).PaddingLeft(3 + row.Level * 8)
                            .Text(Label(row.Label, request)).Bold();
                        odd = false;
                        continue;
                    }
                    if (row.Kind is StudioRowKind.Subtotal or StudioRowKind.GrandTotal)
                    {
                        for (int i = 0; i < columns.Count; i++)
                        {
                            // An empty first cell carries the label. A grand total shows only
                            // TotalLabel, while a subtotal shows TotalLabel, a colon and the
                            // mapped group label.
                            var text = i == 0 && row.Cells[0] is null
                                ? (row.Kind == StudioRowKind.GrandTotal
                                    ? request.TotalLabel
                                    : request.TotalLabel + ": " + Label(row.Label, request))
                                : Show(row.Cells[i], columns[i], request);
                            // Grand totals get a heavier top border and a darker fill than
                            // subtotals.
                            var totalCell = table.Cell().BorderTop(
                                    row.Kind == StudioRowKind.GrandTotal ? 1.2f : 0.6f)
                                .BorderColor(Colors.Grey.Darken1).Background(
                                    row.Kind == StudioRowKind.GrandTotal
                                        ? Colors.Grey.Lighten2 : Colors.Grey.Lighten4)
                                .Padding(3);
                            (StudioIsNumeric(columns[i]) ? totalCell.AlignRight() : totalCell)
                                .Text(text).Bold();
                        }
                        continue;
                    }
                    // The odd flag flips after each data row. With Zebra on, the second, fourth
                    // and later rows after a group header or the table start get the light grey
                    // fill.
                    Color bg = page.Zebra && odd ? Colors.Grey.Lighten5 : Colors.White;
                    odd = !odd;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // Styles may be null or shorter than the column list, and missing entries
                        // mean no highlight.
                        var style = row.Styles != null && i < row.Styles.Length ? row.Styles[i] : null;
                        // WarningYellow is the only style that changes the cell background. The
                        // styles in the switch below change only the text.
                        var cell = table.Cell().Background(
                            style == StudioHighlightStyle.WarningYellow ? (Color)"#FFF3CD" : bg);
                        if (page.Gridlines)
                            cell = cell.BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2);
                        cell = cell.PaddingVertical(2).PaddingHorizontal(3);
                        var t = (StudioIsNumeric(columns[i]) ? cell.AlignRight() : cell)
                            .Text(Show(row.Cells[i], columns[i], request));
                        switch (style)
                        {
                            case StudioHighlightStyle.NegativeRed:
                                t.SemiBold().FontColor("#C62828"); break;
                            case StudioHighlightStyle.PositiveGreen:
                                t.SemiBold().FontColor("#2E7D32"); break;
                            case StudioHighlightStyle.Info:
                                t.SemiBold().FontColor("#1565C0"); break;
                            case StudioHighlightStyle.GroupHeader:
                                t.Bold(); break;
                            case StudioHighlightStyle.Muted:
                                t.FontColor(Colors.Grey.Darken1); break;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Numeric columns are right-aligned in headers, totals and data rows.
    /// </summary>
    private static bool StudioIsNumeric(StudioColumnOutDto c)
        => RetailPOS.Application.Services.ReportStudioFiles.IsNumeric(c.Kind);

    /// <summary>
    /// Only string values in Text columns are looked up in ValueLabels. Every other value is
    /// formatted by Display for its column.
    /// </summary>
    private static string Show(object? v, StudioColumnOutDto c, StudioPrintRequestDto request)
    {
        if (c.Kind == StudioFieldKind.Text && v is string s
            && request.ValueLabels.TryGetValue(s, out var mapped)) return mapped;
        return RetailPOS.Application.Services.ReportStudioFiles.Display(v, c);
    }

    /// <summary>
    /// A null label becomes an empty string, and a label missing from ValueLabels is shown
    /// unchanged.
    /// </summary>
    private static string Label(string? label, StudioPrintRequestDto request)
        => label != null && request.ValueLabels.TryGetValue(label, out var mapped)
            ? mapped : label ?? string.Empty;

    /// <summary>
    /// Only '#' followed by six hex digits is accepted. "#1f4e79" passes, while "#FFF" or "1F4E79"
    /// return null.
    /// </summary>
    private static string? ValidColor(string? hex)
        => hex is { Length: 7 } && hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit) ? hex : null;
}
