namespace RetailPOS.Infrastructure.RemoteData;

using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

/// <summary>
/// The one thing both ends of a copy agree on: which tables exist, what
/// their columns are and what they are reached by, read from the EF model
/// rather than restated as a wire type.
/// </summary>
public sealed class CopyCatalog
{
    /// <summary>
    /// Pages are ranges of PageSize ids, so both ends must use the same value. It does not enter
    /// ModelHash; only FormatVersion does.
    /// </summary>
    public const int PageSize = 500;
    public const int FormatVersion = 1;

    public IReadOnlyList<CopyTable> Tables { get; }
    public string ModelHash { get; }

    private readonly Dictionary<string, CopyTable> _byName;

    private CopyCatalog(List<CopyTable> tables)
    {
        Tables = tables;
        // ToDictionary throws if two table names differ only by case, because lookups ignore case.
        _byName = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        // Everything that shapes a page goes into this text, so two ends with different layouts
        // get different ModelHash values. Build sorts tables and columns ordinally, so equal
        // models always give equal text.
        var canonical = new StringBuilder();
        canonical.Append('v').Append(FormatVersion).Append('\n');
        foreach (var t in tables)
        {
            canonical.Append(t.Name).Append(':').Append(t.Paging).Append(':')
                .Append(string.Join(',', t.KeyColumns.Select(i => t.Columns[i].Name))).Append('\n');
            foreach (var c in t.Columns)
            {
                canonical.Append(' ').Append(c.Name).Append(' ')
                    .Append(Nullable.GetUnderlyingType(c.ModelType)?.Name ?? c.ModelType.Name)
                    .Append(c.Nullable ? "?" : "")
                    .Append(c.Masked ? " masked" : "").Append('\n');
            }
        }
        ModelHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()))).ToLowerInvariant();
    }

    public CopyTable? Find(string name) => _byName.GetValueOrDefault(name);

    /// <summary>
    /// Build runs once per model instance. Contexts that share a model share one catalog.
    /// </summary>
    public static CopyCatalog For(DbContext db) => Cache.GetValue(db.Model, _ => Build(db.Model));

    // One catalog per model; a weak table so a discarded context's
    // model is not held here forever.
    private static readonly ConditionalWeakTable<IModel, CopyCatalog> Cache = new();

    // Audit is local evidence: the sequence detects tampering, and rewriting
    // it remotely — or at the other end — would break that.
    private static readonly HashSet<string> Skipped =
        new(StringComparer.OrdinalIgnoreCase) { "AuditLogEntries", "AuditLogs" };

    private static readonly Regex SecretColumn = new(
        @"(secret|privatekey|apikey|accesstoken|securitytoken|password)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Hashes of a secret match SecretColumn but are carried unmasked.
    private static readonly Regex AllowedColumn = new(
        @"(passwordhash|passwordsalt|pinhash)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SecretSetting = new(
        @"(password|secret|apikey|accesstoken|token|pinhash)$|^RemoteData\.",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static CopyCatalog Build(IModel model)
    {
        var tables = new List<CopyTable>();
        // Ordinal order keeps the table order, and with it the hash, independent of culture and of
        // the model's own iteration order.
        foreach (var table in model.GetRelationalModel().Tables.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            // Skipped tables never reach Tables, so Find returns null for them.
            if (Skipped.Contains(table.Name)) continue;

            var columns = new List<CopyColumn>();
            foreach (var col in table.Columns.OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                var mapping = col.PropertyMappings.First().TypeMapping;
                var property = col.PropertyMappings.First().Property;
                columns.Add(new CopyColumn
                {
                    Name = col.Name,
                    ModelType = property.ClrType,
                    ProviderType = mapping.Converter?.ProviderClrType ?? mapping.ClrType,
                    Nullable = col.IsNullable,
                    Mapping = mapping,
                    Masked = col.ProviderClrType == typeof(string)
                             && SecretColumn.IsMatch(col.Name)
                             && !AllowedColumn.IsMatch(col.Name),
                });
            }

            // FindIndex gives -1 for a key column that is not among the mapped columns, and the
            // check below catches that.
            var keyNames = table.PrimaryKey?.Columns.Select(k =>
                columns.FindIndex(c => c.Name == k.Name)).ToList() ?? [];
            if (keyNames.Count == 0 || keyNames.Any(k => k < 0))
            {
                // No usable key (settings-style tables keep a surrogate, so
                // this is defensive): order by every column.
                keyNames = Enumerable.Range(0, columns.Count).ToList();
            }

            // Keyset paging needs one integer key, such as an int Id. Composite, Guid or string
            // keys fall back to offset pages.
            var pagingByKey = keyNames.Count == 1 &&
                              IsInteger(Nullable.GetUnderlyingType(columns[keyNames[0]].ModelType)
                                        ?? columns[keyNames[0]].ModelType);

            (int, int)? mask = null;
            // Settings-style tables are recognised by a Key column next to a string Value column.
            // The pair records which column names the setting and which holds it.
            var keyIdx = columns.FindIndex(c => c.Name == "Key");
            var valueIdx = columns.FindIndex(c => c.Name == "Value");
            if (keyIdx >= 0 && valueIdx >= 0 && columns[valueIdx].ProviderType == typeof(string))
                mask = (keyIdx, valueIdx);

            tables.Add(new CopyTable
            {
                Name = table.Name,
                Schema = table.Schema,
                Columns = columns,
                KeyColumns = keyNames,
                Paging = pagingByKey ? CopyPaging.KeyKeyset : CopyPaging.OffsetPages,
                SettingsMask = mask,
            });
        }
        return new CopyCatalog(tables);
    }

    private static bool IsInteger(Type t) =>
        t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte);

    /// <summary>
    /// A null key is never secret. "Smtp.Password" matches by suffix, and anything under
    /// "RemoteData." matches by prefix.
    /// </summary>
    public static bool IsSecretSetting(string key) => key is not null && SecretSetting.IsMatch(key);

    /// <summary>The page a row belongs to once the data is keyed by an id.</summary>
    public static int PageOf(long id) => id < 1 ? 0 : (int)((id - 1) / PageSize) + 1;

    /// <summary>The id range a page holds; page 0 holds every id below 1.</summary>
    public static (long Low, long High) RangeOf(int page) =>
        page == 0 ? (long.MinValue, 0) : ((page - 1) * (long)PageSize + 1, (long)page * PageSize);
}

/// <summary>A page as the reference session reconstructs it.</summary>
public sealed record CopyPage(string Table, int Page, IReadOnlyList<string> Columns, IReadOnlyList<object?[]> Rows)
{
    /// <summary>
    /// Bytes that do not depend on how either end serializes: fixed member
    /// order, invariant types, nulls explicit. Hashing <em>these</em> is what
    /// lets two implementations agree about whether a page changed.
    /// </summary>
    public byte[] Canonical()
    {
        using var ms = new MemoryStream();
        using var w = new System.Text.Json.Utf8JsonWriter(ms);
        w.WriteStartObject();
        w.WriteString("t", Table);
        w.WriteNumber("p", Page);
        w.WriteStartArray("c");
        foreach (var c in Columns) w.WriteStringValue(c);
        w.WriteEndArray();
        w.WriteStartArray("r");
        foreach (var row in Rows)
        {
            w.WriteStartArray();
            foreach (var v in row) CopyValues.Write(w, v);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndObject();
        // The writer buffers, so without Flush the stream can still be empty or cut short.
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The result is lowercase hex, 64 characters long. Callers compare these strings as they are.
    /// </summary>
    public static string Hash(byte[] canonical) =>
        Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
}
