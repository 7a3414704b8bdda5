/*
 * Turns an .xlsx package held in memory into a list of named sheets, each a list of row numbers
 * paired with arrays of cell text. Read opens the archive once and loads the shared-string table
 * and the set of date style indexes before any worksheet, because every sheet's cells are resolved
 * against both. It then takes sheet names and part paths from the workbook and its relationships,
 * and reads each worksheet part with a forward-only XmlReader built from the same Safe settings.
 * Within a row, cells are placed by their column letters with gaps padded empty, and rows with
 * nothing but blank or whitespace cells are dropped.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Reads the cell grids of <c>.xlsx</c> workbooks with forward-only readers over the
/// SpreadsheetML parts.
///
/// Only cell values are carried as text.
/// Dates come out as ISO-8601 text (date cells keep their date; date-times keep seconds) and
/// other numeric cells as plain decimal text, so a numeric column continues to coerce cleanly.
/// </summary>
internal static class XlsxTableReader
{
    /// <summary>DTDs and external entities are rejected for every part we read.</summary>
    /// <summary>Columns a worksheet can hold (A through XFD).</summary>
    private const int MaxColumns = 16384;

    /// <summary>
    /// Shared by every XmlReader here: a DOCTYPE makes the reader throw, nothing external is
    /// resolved, and whitespace-only text nodes are kept.
    /// </summary>
    private static readonly XmlReaderSettings Safe = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreWhitespace = false
    };

    /// <summary>Parses an .xlsx package given as bytes into its worksheets.</summary>
    public static List<XlsxSheet> Read(byte[] content)
    {
        // Disposing the archive at the end of Read also closes the MemoryStream, so nothing read
        // from it may outlive this call.
        using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        // Both tables are loaded before the sheet loop because ReadCellValue indexes into them for
        // every cell.
        var shared = ReadSharedStrings(zip);
        var dateStyles = ReadDateStyles(zip);
        var results = new List<XlsxSheet>();

        foreach (var (name, path) in ReadSheetList(zip))
        {
            var entry = zip.GetEntry(path);

            // A sheet whose resolved path has no entry in the archive is skipped, so the result
            // can hold fewer sheets than the workbook lists.
            if (entry is not null)
            {
                results.Add(new XlsxSheet(name, ReadSheet(entry, shared, dateStyles)));
            }
        }

        return results;
    }

    /// <summary>
    /// Workbook part ordering: <c>xl/workbook.xml</c> lists the sheets (name + relationship
    /// id); the relationships part maps each id to its part path. Read together so the grid
    /// carries the sheet’s real name instead of an index.
    /// </summary>
    private static List<(string Name, string Path)> ReadSheetList(ZipArchive zip)
    {
        // Maps a relationship id to a path inside the archive; a repeated id keeps its last
        // target.
        var relationships = new Dictionary<string, string>(StringComparer.Ordinal);
        var relationshipsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");

        if (relationshipsEntry is not null)
        {
            using var reader = XmlReader.Create(relationshipsEntry.Open(), Safe);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element
                    && string.Equals(reader.LocalName, "Relationship", StringComparison.Ordinal)
                    && reader.GetAttribute("Id") is { } id
                    && reader.GetAttribute("Target") is { } target)
                {
                    // Targets are relative to the xl folder unless they start with '/':
                    // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml" and
                    // "/xl/worksheets/sheet1.xml" loses its slash.
                    relationships[id] = target.StartsWith('/')
                        ? target.TrimStart('/')
                        : "xl/" + target;
                }
            }
        }

        var sheets = new List<(string, string)>();
        // The relationships part may be absent, but a package without xl/workbook.xml is rejected
        // outright.
        var workbookPath = zip.GetEntry("xl/workbook.xml")
            ?? throw new InvalidDataException("This is not an Excel workbook.");

        using (var reader = XmlReader.Create(workbookPath.Open(), Safe))
        {
            // One-based count of sheet elements seen so far, used for both the default part path
            // and the default name.
            var fallbackIndex = 0;

            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element
                    || !string.Equals(reader.LocalName, "sheet", StringComparison.Ordinal))
                {
                    continue;
                }

                fallbackIndex++;
                var relationshipId = (string?)null;

                // Read the relationship id attribute out of whichever namespace it is declared under.
                for (var i = 0; i < reader.AttributeCount; i++)
                {
                    // If more than one attribute has the local name "id", the last one read wins.
                    reader.MoveToAttribute(i);

                    if (string.Equals(reader.LocalName, "id", StringComparison.Ordinal))
                    {
                        relationshipId = reader.Value;
                    }
                }

                // Returns the reader from the attributes to the element so the name lookup and the
                // next Read continue from the element itself.
                reader.MoveToElement();
                // An unresolved id falls back to the position: the third sheet with no usable id
                // reads "xl/worksheets/sheet3.xml".
                var partPath = relationshipId is not null
                               && relationships.TryGetValue(relationshipId, out var resolved)
                    ? resolved
                    : $"xl/worksheets/sheet{fallbackIndex}.xml";
                sheets.Add((reader.GetAttribute("name") ?? $"Sheet{fallbackIndex}", partPath));
            }
        }

        return sheets;
    }

    /// <summary>
    /// Cell text is held once, in the shared-string table; the spreadsheet addresses it by
    /// zero-based index. Phonetic runs inside an entry are dropped.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var strings = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");

        if (entry is null)
        {
            return strings;
        }

        using var reader = XmlReader.Create(entry.Open(), Safe);
        // Non-null only between an si start tag and its end tag, so t elements outside an entry
        // are ignored.
        StringBuilder? current = null;
        // A depth counter rather than a flag, so t elements anywhere inside an rPh run are
        // skipped.
        var inPhonetic = 0;
        var more = reader.Read();

        while (more)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (string.Equals(reader.LocalName, "t", StringComparison.Ordinal) && current is not null
                    && inPhonetic == 0 && !reader.IsEmptyElement)
                {
                    // A text node inside an entry. The run keeps its XML whitespace: a cell
                    // can be genuinely whitespace-only and must not read back as empty.
                    current.Append(reader.ReadElementContentAsString());
                    // ReadElementContentAsString has already moved past the end tag, so the loop
                    // continues without another Read, which would skip a node.
                    more = !reader.EOF;
                    continue;
                }

                if (string.Equals(reader.LocalName, "si", StringComparison.Ordinal))
                {
                    current = new StringBuilder();

                    // An empty si has no end tag to trigger the add below, so it is stored here to
                    // keep later indexes aligned.
                    if (reader.IsEmptyElement)
                    {
                        strings.Add(string.Empty);
                        current = null;
                    }
                }
                else if (string.Equals(reader.LocalName, "rPh", StringComparison.Ordinal)
                         && !reader.IsEmptyElement)
                {
                    inPhonetic++;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                if (string.Equals(reader.LocalName, "rPh", StringComparison.Ordinal))
                {
                    inPhonetic--;
                }
                else if (string.Equals(reader.LocalName, "si", StringComparison.Ordinal)
                         && current is not null)
                {
                    // Rich-text entries arrive as several r/t runs and are joined here into one
                    // string, so each si yields exactly one list item at its own index.
                    strings.Add(current.ToString());
                    current = null;
                }
            }

            more = reader.Read();
        }

        return strings;
    }

    /// <summary>
    /// Date-flagged cells hold a serial day count; the style it points to tells one from an
    /// ordinary number. Answers the cellXfs indexes whose number format is a date.
    /// </summary>
    private static HashSet<int> ReadDateStyles(ZipArchive zip)
    {
        var lookup = new HashSet<int>();
        var entry = zip.GetEntry("xl/styles.xml");

        if (entry is null)
        {
            return lookup;
        }

        // Checked at each xf, so a numFmt only counts if it comes before cellXfs in the part.
        var customDateIds = new HashSet<int>();

        using var reader = XmlReader.Create(entry.Open(), Safe);
        var inCellStyles = false;
        // Position of the xf within cellXfs, the number a cell's s attribute points to; xf
        // elements outside cellXfs are not counted.
        var index = 0;

        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (string.Equals(reader.LocalName, "numFmt", StringComparison.Ordinal)
                    && int.TryParse(reader.GetAttribute("numFmtId"), out var formatId)
                    && IsDateFormat(reader.GetAttribute("formatCode") ?? string.Empty))
                {
                    customDateIds.Add(formatId);
                }
                else if (string.Equals(reader.LocalName, "cellXfs", StringComparison.Ordinal)
                         && !reader.IsEmptyElement)
                {
                    // An empty cellXfs has no end tag to clear the flag, so it never sets it.
                    inCellStyles = true;
                }
                else if (string.Equals(reader.LocalName, "xf", StringComparison.Ordinal)
                         && inCellStyles)
                {
                    // The built-in date and time forms: 14–22, 27–36, 45–47 and 50–58.
                    var isDate = int.TryParse(reader.GetAttribute("numFmtId"), out var builtIn)
                        && (builtIn is (>= 14 and <= 22) or (>= 27 and <= 36) or (>= 45 and <= 47) or (>= 50 and <= 58)
                            || customDateIds.Contains(builtIn));

                    if (isDate)
                    {
                        lookup.Add(index);
                    }

                    index++;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement
                     && string.Equals(reader.LocalName, "cellXfs", StringComparison.Ordinal))
            {
                inCellStyles = false;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Custom format bodies, with quoted literals, bracketed sections and escaped characters
    /// skipped, read for the calendar letters.
    /// </summary>
    private static bool IsDateFormat(string code)
    {
        var inQuote = false;
        var inBrackets = false;

        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];

            // The escaped character is skipped by the extra increment; a trailing backslash just
            // ends the loop.
            if (ch == '\\')
            {
                i++;
            }
            else if (ch == '"')
            {
                inQuote = !inQuote;
            }
            else if (!inQuote && ch == '[')
            {
                inBrackets = true;
            }
            else if (!inQuote && ch == ']')
            {
                inBrackets = false;
            }
            else if (!inQuote && !inBrackets && "dmyhsDMYHS".Contains(ch))
            {
                // "yyyy-mm-dd" matches on its first letter, while "0.00", "General" and
                // "[Red]0.00" do not, because the bracketed letters are skipped.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Row numbers come from the row's r attribute, so skipped or blank rows leave gaps that
    /// callers can see.
    /// </summary>
    private static List<(int RowNumber, string[] Cells)> ReadSheet(
        ZipArchiveEntry entry,
        List<string> shared,
        HashSet<int> dateStyles)
    {
        var rows = new List<(int RowNumber, string[] Cells)>();
        using var reader = XmlReader.Create(entry.Open(), Safe);
        var position = 0;
        var cells = new List<string>();
        var inRow = false;

        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && string.Equals(reader.LocalName, "row", StringComparison.Ordinal))
            {
                // A row without a readable r takes the previous row number plus one; an empty row
                // element still advances the count.
                position = int.TryParse(reader.GetAttribute("r"), out var number) ? number : position + 1;

                if (!reader.IsEmptyElement)
                {
                    cells = [];
                    inRow = true;
                }
            }
            else if (reader.NodeType == XmlNodeType.EndElement && string.Equals(reader.LocalName, "row", StringComparison.Ordinal))
            {
                inRow = false;

                // The array is a copy, so the fresh list made for the next row does not share it.
                if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
                {
                    rows.Add((position, cells.ToArray()));
                }
            }
            else if (inRow && reader.NodeType == XmlNodeType.Element
                     && string.Equals(reader.LocalName, "c", StringComparison.Ordinal))
            {
                // A missing or unreadable reference puts the cell in the next free slot after the
                // row's current cells.
                var column = ColumnIndex(reader.GetAttribute("r")) ?? cells.Count;
                var type = reader.GetAttribute("t");
                var style = int.TryParse(reader.GetAttribute("s"), out var styleId) ? styleId : 0;
                // ReadCellValue leaves the reader on the cell's end tag, so the outer loop carries
                // on from there.
                var value = reader.IsEmptyElement ? string.Empty : ReadCellValue(reader, type, style, shared, dateStyles);

                // Pads up to the target column: a lone C5 gives "", "", then the value; a repeated
                // column overwrites the earlier value.
                while (cells.Count <= column)
                {
                    cells.Add(string.Empty);
                }

                cells[column] = value;
            }
        }

        return rows;
    }

    private static string ReadCellValue(XmlReader r, string? type, int style, List<string> shared, HashSet<int> dateStyles)
    {
        string? raw = null;
        var inline = new StringBuilder();
        // Depth of the c element; the loop stops only at the end tag at this same depth.
        var end = r.Depth;
        var more = r.Read();

        while (more && (r.NodeType != XmlNodeType.EndElement || r.Depth != end))
        {
            if (r.NodeType == XmlNodeType.Element && !r.IsEmptyElement
                && r.LocalName is "v" or "t")
            {
                if (r.LocalName == "v")
                {
                    raw = r.ReadElementContentAsString();
                }
                else
                {
                    inline.Append(r.ReadElementContentAsString());
                }

                more = !r.EOF;
            }
            else
            {
                more = r.Read();
            }
        }

        switch (type)
        {
            case "inlineStr":
                return inline.ToString();
            case "s":
                // A shared index that is not a number or falls outside the table yields an empty
                // cell.
                return int.TryParse(raw, out var index) && index >= 0 && index < shared.Count
                    ? shared[index]
                    : string.Empty;
            case "str":
            case "e":
            // Formula strings, error codes and ISO date cells are passed through as stored.
            case "d":
                return raw ?? string.Empty;
            case "b":
                // Any value other than "1" reads as FALSE.
                return raw == "1" ? "TRUE" : "FALSE";
        }

        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Numeric, date or no type: decide by the source text and whether the style is a date.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // Text that does not parse as a double is returned unchanged.
            return raw;
        }

        // The upper bound keeps the serial inside what DateTime.FromOADate accepts, up to
        // 9999-12-31, and serials below 1, which are time-only values, fall through to plain
        // numbers.
        if (dateStyles.Contains(style) && number is >= 1 and < 2958466
            && DateTime.FromOADate(number) is var stamp)
        {
            // With a date style, 45000 gives "2023-03-15" and 45000.5 gives "2023-03-15 12:00:00";
            // without one, "0.30000000000000004" rounds to "0.3", and a value too large for
            // decimal such as 1E+30 comes back as raw text.
            return stamp.TimeOfDay == TimeSpan.Zero
                ? stamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : stamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Round away binary floating-point dust (0.30000000000000004) so the cell carries
        // its true value.
        return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var exact)
            ? Math.Round(exact, 8).ToString("0.########", CultureInfo.InvariantCulture)
            : raw;
    }

    /// <summary>
    /// Reads the leading letters as a base-26 number with no zero digit and returns it zero-based,
    /// or null when there is none.
    /// </summary>
    private static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return null;
        }

        var index = 0;
        var seen = false;

        foreach (var ch in reference)
        {
            // Lowercase letters count the same as uppercase.
            var upper = char.ToUpperInvariant(ch);

            if (upper is < 'A' or > 'Z')
            {
                break;
            }

            // "AB12" gives A=1, then 1*26+2=28, stops at '1' and returns 27; "XFD" reaches exactly
            // 16384, so 16383.
            index = index * 26 + (upper - 'A' + 1);

            if (index > MaxColumns)
            {
                // Past XFD the reference is treated as unreadable and the caller falls back to the
                // next free slot.
                return null;
            }

            seen = true;
        }

        // A reference that starts with a digit has no letters and returns null.
        return seen ? index - 1 : null;
    }
}
