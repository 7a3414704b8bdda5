/*
 * Builds a small .xlsx package in memory from plain rows of cells. Data and Report shape their
 * inputs into lists of object rows, SheetName turns a title into a legal sheet name, and Write
 * zips one worksheet part per sheet together with the content-types, package relationships,
 * workbook and workbook relationships parts. Sheet n is tied across those parts by the same
 * number: an Override for sheetn.xml, a sheet element with sheetId n and r:id rIdn, and a
 * Relationship rIdn targeting worksheets/sheetn.xml. SheetXml writes numbers as values and
 * everything else as inline strings, so no shared-strings or styles part is needed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Writes the migration workbooks (.xlsx): a module's sheet with its column names and rows (the
/// template or the export), with a Notes sheet describing the columns, and the report of a
/// preview. Text goes in as inline strings and numbers as numbers, so XlsxTableReader reads the
/// file back as it was written.
/// </summary>
internal static class MigrationWorkbook
{
    /// <summary>
    /// The data sheet's first row is the column names, followed by the rows as given; the Notes
    /// sheet starts with a title and description row and a header row, then one row per column.
    /// </summary>
    public static byte[] Data(string title, IReadOnlyList<MigrationColumn> columns, IReadOnlyList<object[]> rows, string description)
    {
        var sheet = new List<object?[]> { columns.Select(c => (object?)c.Name).ToArray() };
        // Cast copies each object[] row into an object?[] so both sheets share the row type Write
        // expects.
        sheet.AddRange(rows.Select(r => r.Cast<object?>().ToArray()));
        var notes = new List<object?[]> { new object?[] { title, description }, new object?[] { "Column", "Required", "What to enter" } };
        notes.AddRange(columns.Select(c => new object?[] { c.Name, c.Required ? "Yes" : "No", c.Description }));
        return Write([(SheetName(title), sheet), ("Notes", notes)]);
    }

    /// <summary>
    /// File-level problems come before the row results; they carry only the status "File" and the
    /// message.
    /// </summary>
    public static byte[] Report(MigrationPreviewDto preview)
    {
        var sheet = new List<object?[]> { new object?[] { "Row", "Status", "Action", "Key", "Description", "Message" } };
        // The null cells are skipped by SheetXml, so those positions are simply absent from the
        // sheet.
        sheet.AddRange(preview.FileProblems.Select(p => new object?[] { null, "File", null, null, null, p }));
        sheet.AddRange(preview.Rows.Select(r => new object?[]
            { r.RowNumber, r.Status.ToString(), r.Action, r.Key, r.Description, r.Message }));
        return Write([(SheetName(preview.Module + " report"), sheet)]);
    }

    // Sheet names are at most 31 characters and may not hold : \ / ? * [ ].
    private static string SheetName(string name)
    {
        // Forbidden characters are dropped before trimming, so "Price [old]" becomes "Price old".
        var clean = new string(name.Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim();
        // A name with nothing left, such as "???", becomes "Sheet1"; a longer one is cut to its
        // first 31 characters.
        return clean.Length == 0 ? "Sheet1" : clean[..Math.Min(31, clean.Length)];
    }

    private static byte[] Write(IReadOnlyList<(string Name, List<object?[]> Rows)> sheets)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, and the archive must be
        // disposed before ToArray because its central directory is written then.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The fixed defaults and the workbook override are written first; one override per
            // sheet is appended in the loop.
            var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            var book = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
            var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 0; i < sheets.Count; i++)
            {
                // Part and relationship numbers are 1-based, so the first sheet is sheet1.xml and
                // rId1.
                int n = i + 1;
                types.Append($"<Override PartName=\"/xl/worksheets/sheet{n}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                // The name sits in an XML attribute, so it is escaped.
                book.Append($"<sheet name=\"{Esc(sheets[i].Name)}\" sheetId=\"{n}\" r:id=\"rId{n}\"/>");
                rels.Append($"<Relationship Id=\"rId{n}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{n}.xml\"/>");
                Entry(zip, $"xl/worksheets/sheet{n}.xml", SheetXml(sheets[i].Rows));
            }
            // Each closing tag is appended only after the loop has added every sheet's entry.
            Entry(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
            Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Entry(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
            Entry(zip, "xl/_rels/workbook.xml.rels", rels.Append("</Relationships>").ToString());
        }
        // Reached after the using block has disposed the archive, so the buffer holds the finished
        // zip.
        return buffer.ToArray();
    }

    private static string SheetXml(List<object?[]> rows)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (int r = 0; r < rows.Count; r++)
        {
            xml.Append($"<row r=\"{r + 1}\">");
            for (int c = 0; c < rows[r].Length; c++)
            {
                // Cell references combine the column letters with the 1-based row, e.g. column
                // index 1 of row index 2 is B3.
                var cell = $"{ColumnName(c)}{r + 1}";
                switch (rows[r][c])
                {
                    // A null cell writes nothing, but the column index still advances so later
                    // cells keep their letters.
                    case null: break;
                    case decimal or int or long or double or float or short:
                        // Invariant culture keeps "." as the decimal mark on any PC, so 1234.5m is
                        // written as 1234.5.
                        xml.Append($"<c r=\"{cell}\"><v>{Convert.ToString(rows[r][c], CultureInfo.InvariantCulture)}</v></c>");
                        break;
                    case DateTime d:
                        // Dates are written as text: a midnight value as yyyy-MM-dd, anything else
                        // with the time added.
                        xml.Append($"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{(d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))}</t></is></c>");
                        break;
                    case bool b:
                        // Booleans are written as "Yes" or "No", the same words used in the Notes
                        // sheet's Required column.
                        xml.Append($"<c r=\"{cell}\" t=\"inlineStr\"><is><t>{(b ? "Yes" : "No")}</t></is></c>");
                        break;
                    case var v:
                        // xml:space="preserve" keeps leading and trailing spaces of the text.
                        xml.Append($"<c r=\"{cell}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Esc(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")}</t></is></c>");
                        break;
                }
            }
            xml.Append("</row>");
        }
        return xml.Append("</sheetData></worksheet>").ToString();
    }

    private static string ColumnName(int index)
    {
        var name = string.Empty;
        // Bijective base 26: index 0 gives A, 25 gives Z, and 26 gives n=27, whose first letter is
        // A with n then 1, which adds another A, giving AA.
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// Escape turns &amp;, &lt;, &gt;, " and ' into entities; the ?? turns a null result into an
    /// empty string.
    /// </summary>
    private static string Esc(string text) => SecurityElement.Escape(text) ?? string.Empty;

    private static void Entry(ZipArchive zip, string name, string content)
    {
        // UTF8Encoding(false) writes no byte-order mark, and disposing the writer closes the entry
        // before the next one is created, since only one entry can be open at a time in Create
        // mode.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
