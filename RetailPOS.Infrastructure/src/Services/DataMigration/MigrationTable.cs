using System.Globalization;
using System.Text;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// An uploaded sheet (.xlsx or .csv) read against a module's columns: the header row is matched to
/// the column names and their aliases, case and spaces aside; every non-empty row below it becomes
/// a <see cref="MigrationRow"/>. What stops the whole file is listed in FileProblems, header cells
/// the module does not know in IgnoredColumns.
/// </summary>
internal sealed class MigrationTable
{
    public List<MigrationRow> Rows { get; } = new();
    public List<string> FileProblems { get; } = new();
    public List<string> IgnoredColumns { get; } = new();

    public static MigrationTable Load(string fileName, byte[] content, IReadOnlyList<MigrationColumn> columns)
    {
        var table = new MigrationTable();
        List<(int Number, string[] Cells)> grid;
        try
        {
            grid = Path.GetExtension(fileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? ReadCsv(content)
                : XlsxTableReader.Read(content).FirstOrDefault(s => s.Rows.Count > 0)?.Rows ?? new();
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException or FormatException)
        {
            table.FileProblems.Add($"\"{fileName}\" could not be read as an Excel workbook or CSV file: {ex.Message}");
            return table;
        }

        var header = grid.FirstOrDefault(r => r.Cells.Any(c => !string.IsNullOrWhiteSpace(c)));
        if (header.Cells is null)
        {
            table.FileProblems.Add("The file is empty - the first row must hold the column names.");
            return table;
        }

        // Sheet column index → module column name.
        var map = new Dictionary<int, string>();
        for (int i = 0; i < header.Cells.Length; i++)
        {
            var cell = header.Cells[i]?.Trim() ?? string.Empty;
            if (cell.Length == 0) continue;
            var column = columns.FirstOrDefault(c => !c.ExportOnly
                && (Same(c.Name, cell) || (c.Aliases?.Any(a => Same(a, cell)) ?? false)));
            if (column is null || map.ContainsValue(column.Name)) table.IgnoredColumns.Add(cell);
            else map[i] = column.Name;
        }
        foreach (var missing in columns.Where(c => c.Required && !c.ExportOnly && !map.ContainsValue(c.Name)))
            table.FileProblems.Add($"The column \"{missing.Name}\" is missing from the first row.");
        if (table.FileProblems.Count > 0) return table;

        foreach (var (number, cells) in grid.Where(r => r.Number > header.Number))
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (index, name) in map)
                if (index < cells.Length && !string.IsNullOrWhiteSpace(cells[index]))
                    values[name] = cells[index].Trim();
            if (values.Count > 0) table.Rows.Add(new MigrationRow(number, values));
        }
        return table;
    }

    private static bool Same(string a, string b) =>
        string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>Comma-separated rows, with double quotes around a value that holds commas, quotes or line breaks.</summary>
    private static List<(int Number, string[] Cells)> ReadCsv(byte[] content)
    {
        var text = Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
        var rows = new List<(int, string[])>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        int number = 1;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cells.Add(cell.ToString()); cell.Clear();
                rows.Add((number++, cells.ToArray())); cells.Clear();
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || cells.Count > 0) { cells.Add(cell.ToString()); rows.Add((number, cells.ToArray())); }
        return rows;
    }
}

/// <summary>
/// One sheet row by column name. Blank cells read as absent; the typed readers add a problem for a
/// value that does not parse and then return null.
/// </summary>
internal sealed class MigrationRow
{
    private static readonly string[] DateFormats =
        ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"];

    private readonly Dictionary<string, string> _values;

    public MigrationRow(int number, Dictionary<string, string> values)
    {
        Number = number;
        _values = values;
    }

    /// <summary>The row's number in the sheet, as the user sees it.</summary>
    public int Number { get; }

    public bool Has(string column) => _values.ContainsKey(column);

    /// <summary>The trimmed value, or null when blank.</summary>
    public string? Opt(string column) => _values.GetValueOrDefault(column);

    /// <summary>The trimmed value, or an empty string when blank.</summary>
    public string Text(string column) => Opt(column) ?? string.Empty;

    public decimal? Dec(string column, RowProblems p, bool minimumZero = true, bool negative = false, bool allowBlank = true)
    {
        if (Opt(column) is not { } text)
        {
            if (!allowBlank) p.Error($"{column} is required.");
            return null;
        }
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            p.Error($"{column} \"{text}\" is not a number.");
            return null;
        }
        if (value < 0 && minimumZero && !negative)
        {
            p.Error($"{column} can't be below zero.");
            return null;
        }
        return value;
    }

    public bool? Bool(string column, RowProblems p)
    {
        if (Opt(column) is not { } text) return null;
        switch (text.ToLowerInvariant())
        {
            case "yes" or "y" or "true" or "1": return true;
            case "no" or "n" or "false" or "0": return false;
            default:
                p.Error($"{column} \"{text}\" should be Yes or No.");
                return null;
        }
    }

    public DateTime? Date(string column, RowProblems p)
    {
        if (Opt(column) is not { } text) return null;
        if (TryParseDate(text, out var date)) return date;
        p.Error($"{column} \"{text}\" is not a date - use 2024-12-31.");
        return null;
    }

    /// <summary>ISO dates as the workbook reader writes them, then the common day-first forms.</summary>
    public static bool TryParseDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text?.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
