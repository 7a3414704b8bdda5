/*
 * Turns report results into PDF bytes with QuestPDF. Render lays out one table on an A4 page that
 * turns landscape, with a smaller font, as the column count grows. RenderSections stacks a titled
 * table for each section on a landscape page. Both entry points share the same flow: set the
 * license, build the page with header, content and footer, then call GeneratePdf. Table draws the
 * header row, body cells and an optional totals row, sizing columns either by kind or, when
 * weighted, by ContentWidth character counts. Footer adds the print time and the page counter.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// QuestPDF renderer shared by every report: shop header, right-to-left
/// support, columns formatted by their kind, and totals pinned at the end
/// of the data.
/// </summary>
internal static class ReportPdfRenderer
{
    /// <summary>
    /// Font family set as the default text style of every page in both entry points; the local
    /// sizes only override the size.
    /// </summary>
    private const string Font = "Tahoma";

    public static byte[] Render(ReportResultDto result, ReportPrintRequestDto request)
    {
        // Sets the Community license only when none is assigned, so a license configured elsewhere
        // is kept; QuestPDF needs one before GeneratePdf.
        QuestPDF.Settings.License ??= LicenseType.Community;

        var columns = result.Columns;
        var landscape = columns.Count > 7;
        // With 7 columns the page is portrait at 9pt, with 8 to 10 it is landscape at 8pt, and
        // with 11 or more it is landscape at 7pt.
        var fontSize = columns.Count > 10 ? 7f : columns.Count > 7 ? 8f : 9f;

        var document = Document.Create(doc => doc.Page(page =>
        {
            page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(24);
            page.DefaultTextStyle(t => t.FontFamily(Font).FontSize(fontSize));
            if (request.RightToLeft)
            {
                // Flips the horizontal flow of everything on the page, including the table's
                // column order and the header and footer rows.
                page.ContentFromRightToLeft();
            }

            page.Header().PaddingBottom(8).Column(col =>
            {
                if (!string.IsNullOrWhiteSpace(request.ShopName))
                {
                    col.Item().Text(request.ShopName).FontSize(10).SemiBold();
                }
                col.Item().Text(request.Title).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                if (!string.IsNullOrWhiteSpace(request.Subtitle))
                {
                    col.Item().Text(request.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                }
            });

            // Request headers supply column titles by position; Table falls back to the column key
            // where the list runs short.
            page.Content().Element(c => Table(c, result, request.Headers, request));

            page.Footer().Element(c => Footer(c, request));
        }));

        // The layout lambdas above run during this call, so request values are read here and not
        // when the document is described.
        return document.GeneratePdf();
    }

    /// <summary>
    /// Sectioned daily report: each section's label as its own block,
    /// then its table, in order, all inside the shared shop header/footer.
    /// Section tables share width by content so their values do not
    /// collapse. The page is always landscape; the font shrinks as the
    /// widest section grows.
    /// </summary>
    public static byte[] RenderSections(IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request)
    {
        QuestPDF.Settings.License ??= LicenseType.Community;

        // The empty check avoids Max throwing on an empty list; an empty report gets the 8pt font
        // and a page with only header and footer.
        var widest = sections.Count == 0
            ? 0
            : sections.Max(s => s.Result.Columns.Count);
        // Widest section of 15 columns gives 6.5pt, 12 gives 7pt, and 10 or fewer gives 8pt.
        var fontSize = widest > 14 ? 6.5f : widest > 10 ? 7f : 8f;

        var document = Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(20);
            page.DefaultTextStyle(t => t.FontFamily(Font).FontSize(fontSize));
            if (request.RightToLeft)
            {
                page.ContentFromRightToLeft();
            }

            page.Header().PaddingBottom(8).Column(col =>
            {
                if (!string.IsNullOrWhiteSpace(request.ShopName))
                {
                    col.Item().AlignCenter().Text(request.ShopName).FontSize(16).Bold();
                }
                col.Item().AlignCenter().Text(request.Title).FontSize(12).SemiBold().FontColor(Colors.Blue.Darken2);
                if (!string.IsNullOrWhiteSpace(request.Subtitle))
                {
                    col.Item().AlignCenter().Text(request.Subtitle).FontSize(9).FontColor(Colors.Grey.Darken1);
                }
            });

            page.Content().Column(col =>
            {
                foreach (var section in sections)
                {
                    // EnsureSpace(80) pushes a section to the next page when less than 80 points
                    // remain, so a title is not left alone at the bottom.
                    col.Item().PaddingTop(10).EnsureSpace(80).Column(block =>
                    {
                        block.Item().PaddingBottom(4).Text(section.Title).FontSize(11).Bold();
                        // Weighted widths are used here because sections differ in column mix, and
                        // fixed kind-based shares would squeeze long values.
                        block.Item().Element(c => Table(c, section.Result, section.Headers, request, weighted: true));
                    });
                }
            });

            page.Footer().Element(c => Footer(c, request));
        }));

        return document.GeneratePdf();
    }

    private static void Table(
        IContainer container,
        ReportResultDto result,
        IReadOnlyList<string> headers,
        ReportPrintRequestDto request,
        bool weighted = false)
    {
        var columns = result.Columns;

        container.Table(table =>
        {
            table.ColumnsDefinition(def =>
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    if (!weighted)
                    {
                        // Text columns get twice the share of any other kind: one Text and two
                        // numeric columns split the width 2:1:1, so 50%, 25% and 25%.
                        def.RelativeColumn(columns[i].Kind == ReportColumnKind.Text ? 2 : 1);
                        continue;
                    }

                    // weight = the column's clamped, padded character width
                    // (header words, cell texts, total).
                    def.RelativeColumn(ContentWidth(result, headers, i));
                }
            });

            table.Header(header =>
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var title = i < headers.Count ? headers[i] : columns[i].Key;
                    // Numeric kinds are right-aligned in the header so titles line up with their
                    // body values.
                    var cell = header.Cell().Background(Colors.Grey.Lighten3).Padding(3);
                    (ReportFormat.IsNumeric(columns[i].Kind)
                        ? cell.AlignRight()
                        : cell).Text(title).SemiBold();
                }
            });

            foreach (var row in result.Rows)
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var cell = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                        .PaddingVertical(2).PaddingHorizontal(3);
                    // inline textual cells (finding details) pass through
                    // after value-label translation; everything else
                    // follows the column kind.
                    string display;
                    // A Finding cell holding a string that is a ValueLabels key shows the
                    // translated label; any other cell is formatted by its column kind.
                    if (columns[i].Kind == ReportColumnKind.Finding
                        && row[i] is string s
                        && request.ValueLabels.TryGetValue(s, out var translated))
                    {
                        display = translated;
                    }
                    else
                    {
                        display = ReportFormat.Display(row[i], columns[i].Kind);
                    }
                    // The discard only lets the conditional run as a statement; both branches add
                    // text to the cell.
                    _ = ReportFormat.IsNumeric(columns[i].Kind)
                        ? cell.AlignRight().Text(display)
                        : cell.Text(display);
                }
            }

            // The totals row is drawn only when at least one total is non-null. Totals of [null,
            // null, 150] give TotalLabel, an empty cell and the formatted 150.
            if (result.Totals.Any(t => t is not null))
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var value = ((IReadOnlyList<object?>)result.Totals)[i];
                    var text = value is null
                        ? (i == 0 ? request.TotalLabel : string.Empty)
                        : ReportFormat.Display(value, columns[i].Kind);

                    var cell = table.Cell().BorderTop(1).BorderColor(Colors.Grey.Darken1)
                        .Padding(3);
                    _ = ReportFormat.IsNumeric(columns[i].Kind)
                        ? cell.AlignRight().Text(text).Bold()
                        : cell.Text(text).Bold();
                }
            }
        });
    }

    /// <summary>
    /// Padded content width of a column in characters: header words, cell
    /// values and the total cell, the header split per space so only its
    /// longest word counts. Clamped, then padded by column kind.
    /// </summary>
    private static float ContentWidth(ReportResultDto result, IReadOnlyList<string> headers, int index)
    {
        var kind = result.Columns[index].Kind;
        var header = index < headers.Count ? headers[index] : result.Columns[index].Key;

        // Only the longest header word counts, since headers may wrap at spaces: "Net Sales
        // Amount" gives 6. A blank header gives 4.
        var width = header.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length)
            .DefaultIfEmpty(4)
            .Max();

        foreach (var row in result.Rows)
        {
            if (index < row.Length)
            {
                // Cells are measured with the same formatting the body uses, and rows shorter than
                // the column index are skipped.
                width = Math.Max(width, ReportFormat.Display(row[index], kind).Length);
            }
        }

        if (index < result.Totals.Length)
        {
            // The total is counted with two extra characters on top of its formatted length.
            width = Math.Max(width, ReportFormat.Display(result.Totals[index], kind).Length + 2);
        }

        // A Text column measuring 22 clamps to 15 and becomes 18; a Finding column of 3 rises to 4
        // and becomes 8.5; a numeric column of 50 becomes 43. Only the ratios between columns
        // matter, since the widths are relative.
        return Math.Clamp(width, 4, kind == ReportColumnKind.Text ? 15 : 40)
               + (kind == ReportColumnKind.Finding ? 4.5f : 3f);
    }

    private static void Footer(IContainer container, ReportPrintRequestDto request)
    {
        container.Row(row =>
        {
            // Uses local time at render, and the month abbreviation follows the current culture.
            row.RelativeItem().Text($"{request.PrintedLabel}: {DateTime.Now:dd-MMM-yyyy HH:mm}")
                .FontSize(7).FontColor(Colors.Grey.Darken1);

            row.RelativeItem().AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                t.Span(request.PageLabel + " ");
                // QuestPDF fills these placeholders after layout, giving PageLabel, then for
                // example "2 / 5".
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }
}
