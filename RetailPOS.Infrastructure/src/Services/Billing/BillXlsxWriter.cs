/*
 * Lays a bill out on a single worksheet with ClosedXML, walking down the sheet with one row
 * counter. It writes the shop name and title, then label and value pairs, then each section's
 * header and rows, then the summary pairs and the amount in words. It returns the saved workbook
 * as bytes.
 */
using ClosedXML.Excel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// Writes a <see cref="BillDocumentDto"/> to one xlsx sheet with the same lines and totals as the
/// PDF: heading, party and bill facts, every section's table, then the balance summary.
/// </summary>
internal static class BillXlsxWriter
{
    public static byte[] Write(BillDocumentDto bill)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add("Bill");
        sheet.RightToLeft = bill.RightToLeft;
        // r is the 1-based row cursor. Cell(r++, …) writes on the current row and then moves down,
        // so each value and the bold style set after it land on the same cell.
        var r = 1;
        sheet.Cell(r, 1).Value = bill.Shop.NameEn;
        sheet.Cell(r++, 1).Style.Font.Bold = true;
        sheet.Cell(r, 1).Value = bill.Title;
        sheet.Cell(r++, 1).Style.Font.Bold = true;
        foreach (var f in bill.PartyFacts.Concat(bill.BillFacts).Concat(bill.HeaderFacts))
        {
            sheet.Cell(r, 1).Value = f.Label;
            sheet.Cell(r++, 2).Value = f.Value;
        }

        foreach (var section in bill.Sections)
        {
            r++;
            sheet.Cell(r++, 1).Value = section.Title;
            for (var c = 0; c < section.Columns.Count; c++)
            {
                sheet.Cell(r, c + 1).Value = section.Columns[c].Header;
                sheet.Cell(r, c + 1).Style.Font.Bold = true;
            }
            r++;
            foreach (var row in section.Rows)
            {
                // Group rows carry their caption alone; total rows put the label in the first empty cell.
                if (row.Type == BillRowType.Group) { sheet.Cell(r++, 1).Value = row.Label; continue; }
                for (var c = 0; c < section.Columns.Count; c++)
                {
                    var cell = sheet.Cell(r, c + 1);
                    // A row with fewer numbers or texts than there are columns leaves the extra
                    // cells empty instead of failing on the index.
                    var number = c < row.Numbers.Count ? row.Numbers[c] : null;
                    var kind = section.Columns[c].Kind;
                    // Text and date columns ignore numbers and fall back to the row's text. The
                    // percent format appends a literal % without Excel's multiply by 100, so 12.5
                    // shows as 12.5%. Integers get thousand separators, so 1234 shows as 1,234,
                    // and other kinds show two decimals.
                    if (number is { } n && kind is not (BillColumnKind.Text or BillColumnKind.Date or BillColumnKind.DateTime))
                    {
                        cell.Value = n;
                        cell.Style.NumberFormat.Format = kind == BillColumnKind.Percent ? "0.##\"%\"" : kind == BillColumnKind.Integer ? "#,##0" : "#,##0.00";
                    }
                    else if (c < row.Text.Count && row.Text[c] is { } text) cell.Value = text;
                }
                if (row.Type != BillRowType.Detail)
                {
                    // The label goes to column A only when the row has no text there, and it
                    // replaces any number already written into that cell.
                    if (row.Label is { } label && (row.Text.Count == 0 || row.Text[0] is null)) sheet.Cell(r, 1).Value = label;
                    sheet.Row(r).Style.Font.Bold = true;
                }
                r++;
            }
        }

        r++;
        foreach (var line in bill.SummaryLines)
        {
            sheet.Cell(r, 1).Value = line.Label;
            sheet.Cell(r++, 2).Value = line.Value;
        }
        if (!string.IsNullOrWhiteSpace(bill.AmountInWords)) sheet.Cell(r, 1).Value = bill.AmountInWords;
        sheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }
}
