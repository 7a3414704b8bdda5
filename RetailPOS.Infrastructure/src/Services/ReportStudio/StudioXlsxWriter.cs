/*
 * Turns one or more studio results into an xlsx workbook and returns the saved bytes. Write wraps
 * a single result as a one-section pack, so both paths share WritePack. WritePack adds one
 * worksheet per section: an optional title and filter line, a bold header row, then each result
 * row with typed cells, and bold labelled rows for anything that isn't a detail row. SheetName
 * keeps each worksheet name legal and unique, using a set of names shared across the whole call.
 */
using ClosedXML.Excel;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Writes a studio result to xlsx with the rows the PDF prints: title, headers, then detail,
/// group, subtotal and total rows. Numbers stay numbers; text is shown as the PDF shows it.
/// </summary>
internal static class StudioXlsxWriter
{
    /// <summary>
    /// The request's title and headers become the title and headers of the only section.
    /// </summary>
    public static byte[] Write(StudioResultDto result, StudioPrintRequestDto request)
        => WritePack([new StudioPackSectionResultDto(request.Title, result, request.Headers)], request);

    /// <summary>One sheet per section.</summary>
    public static byte[] WritePack(IReadOnlyList<StudioPackSectionResultDto> sections, StudioPrintRequestDto request)
    {
        using var book = new XLWorkbook();
        // Collects the names already used so SheetName can make each new one unique; names are
        // compared ignoring case, as sheet names in a workbook are.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            var sheet = book.Worksheets.Add(SheetName(section.Title, s + 1, names));
            sheet.RightToLeft = request.RightToLeft;
            var r = 1;
            // A section with no title falls back to the request title for its heading line, but
            // its sheet name still comes from the section title alone, so it becomes "Report n".
            var title = string.IsNullOrWhiteSpace(section.Title) ? request.Title : section.Title;
            if (!string.IsNullOrWhiteSpace(title))
            {
                sheet.Cell(r, 1).Value = title;
                sheet.Cell(r++, 1).Style.Font.Bold = true;
            }
            if (!string.IsNullOrWhiteSpace(request.FilterLine)) sheet.Cell(r++, 1).Value = request.FilterLine;
            // Leaves one blank row under the title/filter block only when that block wrote
            // something; with a title and a filter line, they take rows 1 and 2, row 3 is blank,
            // and headers go on row 4.
            if (r > 1) r++;

            var columns = section.Result.Columns;
            for (var c = 0; c < columns.Count; c++)
            {
                // Header text is taken from the section's Headers by position; any column beyond
                // that list shows its key instead.
                sheet.Cell(r, c + 1).Value = c < section.Headers.Count ? section.Headers[c] : columns[c].Key;
                sheet.Cell(r, c + 1).Style.Font.Bold = true;
            }
            r++;

            foreach (var row in section.Result.Rows)
            {
                // Stops at the shorter of the columns and the row's cells, so a short row leaves
                // its trailing cells empty and extra cells are dropped.
                for (var c = 0; c < columns.Count && c < row.Cells.Length; c++)
                {
                    var v = row.Cells[c];
                    var cell = sheet.Cell(r, c + 1);
                    switch (v)
                    {
                        case null: break;
                        // Only a decimal in a numeric column stays a number with a format, e.g.
                        // Decimals 2 gives "#,##0.00" and 0 gives "#,##0"; a decimal in any other
                        // column falls to the default case and is written as display text.
                        case decimal d when ReportStudioFiles.IsNumeric(columns[c].Kind):
                            cell.Value = d;
                            cell.Style.NumberFormat.Format = columns[c].Decimals > 0
                                ? "#,##0." + new string('0', columns[c].Decimals) : "#,##0";
                            break;
                        case DateTime dt:
                            cell.Value = dt;
                            // DateTime columns show the time as well; every other column kind
                            // shows only the date.
                            cell.Style.DateFormat.Format = columns[c].Kind == StudioFieldKind.DateTime ? "dd-MMM-yyyy HH:mm" : "dd-MMM-yyyy";
                            break;
                        default:
                            // A text cell whose whole value is a key in ValueLabels shows the
                            // mapped label; everything else is formatted by
                            // ReportStudioFiles.Display for its column.
                            cell.Value = columns[c].Kind == StudioFieldKind.Text && v is string text
                                && request.ValueLabels.TryGetValue(text, out var mapped)
                                ? mapped : ReportStudioFiles.Display(v, columns[c]);
                            break;
                    }
                }
                if (row.Kind != StudioRowKind.Detail)
                {
                    // Group and total rows put their label in the first empty cell, as the PDF does.
                    if (!string.IsNullOrEmpty(row.Label) && sheet.Cell(r, 1).IsEmpty())
                        sheet.Cell(r, 1).Value = row.Kind == StudioRowKind.GrandTotal ? request.TotalLabel
                            : request.ValueLabels.GetValueOrDefault(row.Label, row.Label);
                    // Bolds the whole row, including the cells that hold values, not just the
                    // label.
                    sheet.Row(r).Style.Font.Bold = true;
                }
                r++;
            }
            // Widths are fitted after every row of the sheet has been written, so they reflect all
            // the content.
            sheet.Columns().AdjustToContents();
        }
        // An empty pack still produces a file, with one empty sheet named Report.
        if (sections.Count == 0) book.Worksheets.Add("Report");

        using var stream = new MemoryStream();
        // Saves into memory; ToArray copies the bytes out before the stream is disposed.
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Sheet names are at most 31 characters, without []:*?/\ and unique in the book.</summary>
    private static string SheetName(string? title, int n, HashSet<string> used)
    {
        // Removes the characters forbidden in sheet names, then trims the result.
        var name = new string((title ?? "").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
        if (name.Length == 0) name = "Report " + n;
        // Clashes are settled by the loop below: it cuts the name to 27 characters, adds a space
        // and the counter, and raises n until the name is unused. For example, two sections titled
        // "Sales" at positions 1 and 2 become "Sales" and "Sales 2".
        if (name.Length > 31) name = name[..31];
        while (!used.Add(name)) name = (name.Length > 27 ? name[..27] : name) + " " + n++;
        return name;
    }
}
