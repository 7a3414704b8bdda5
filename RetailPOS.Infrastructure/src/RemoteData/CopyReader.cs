using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace RetailPOS.Infrastructure.RemoteData;

// Streams a table out in key order and splits it into pages.
//
// Pages are cut in one pass: rows arrive sorted and a page ends where its page index
// changes. Computing each page's key range with separate queries looked equivalent and
// was not — any row landing between the two reads falls into neither page and never syncs.
//
// Identifiers are quoted by the provider's SQL generation helper.
public static class CopyReader
{
    // Cached per column type, so each expression tree is compiled once.
    private static readonly ConcurrentDictionary<Type, Func<DbDataReader, int, object?>> Getters = new();

    // Resolved once; closed over each column's provider type.
    private static readonly MethodInfo GetFieldValue = typeof(DbDataReader).GetMethod("GetFieldValue")!;

    public static string Quote(DbContext db, CopyTable t)
        => db.GetService<ISqlGenerationHelper>().DelimitIdentifier(t.Name, t.Schema);

    public static string QuoteColumn(DbContext db, string column)
        => db.GetService<ISqlGenerationHelper>().DelimitIdentifier(column);

    public static async Task ReadTableAsync(DbContext db, CopyTable t,
        Func<CopyPage, Task> onPage, CancellationToken ct = default)
    {
        // Opens the connection only if it is closed and closes only what it opened, leaving the
        // context's connection as it was found.
        var conn = db.Database.GetDbConnection();
        bool opened = false;
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync(ct);
            opened = true;
        }

        try
        {
            // Read-only: this method only ever SELECTs, inside the context's current
            // transaction if there is one.
            await using var cmd = conn.CreateCommand();
            // SqlClient rejects a command on a connection with a pending transaction unless this
            // is set.
            cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            cmd.CommandTimeout = 300;
            cmd.CommandText = "SELECT " + string.Join(", ", t.Columns.Select(c => QuoteColumn(db, c.Name)))
                            + " FROM " + Quote(db, t)
                            + " ORDER BY " + string.Join(", ", t.KeyColumns.Select(i => QuoteColumn(db, t.Columns[i].Name)));
            var names = t.Columns.Select(c => c.Name).ToList();
            var rows = new List<object?[]>();
            // -1 is never emitted: a page is only handed out once it has rows.
            int page = -1;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var row = ReadRow(reader, t);

                // A whole-table copy lives in page 0 however many rows it has.
                int p = t.Paging == CopyPaging.WholeTable ? 0 : CopyCatalog.PageOf(Convert.ToInt64(row[t.IdColumn]));

                if (p != page && rows.Count > 0)
                {
                    await onPage(new CopyPage(t.Name, page, names, rows));
                    // A fresh list, so the list inside the page just handed out is not reused.
                    rows = new List<object?[]>();
                }
                page = p;
                rows.Add(row);
            }
            // An empty table emits no page, so the publisher deletes every page it had stored for
            // it.
            if (rows.Count > 0) await onPage(new CopyPage(t.Name, page, names, rows));
        }
        finally
        {
            if (opened) await conn.CloseAsync();
        }
    }

    private static object?[] ReadRow(DbDataReader r, CopyTable t)
    {
        // Index i matches both the reader ordinal and t.Columns, since the SELECT lists the
        // columns in that order.
        var row = new object?[t.Columns.Count];
        for (int i = 0; i < row.Length; i++)
        {
            var c = t.Columns[i];
            if (r.IsDBNull(i)) { row[i] = null; continue; }

            var raw = Getter(c.ProviderType)(r, i);

            // Back from the provider's shape to the model's value where the mapping converts.
            row[i] = c.Mapping.Converter is { } converter ? converter.ConvertFromProvider(raw) : raw;
        }

        // Settings: secret rows publish with their value cleared; all other rows publish intact.
        if (t.SettingsMask is { } mask && row[mask.Value] is not null
            && CopyCatalog.IsSecretSetting(row[mask.Name] as string))
            row[mask.Value] = "";

        // Masked columns are cleared: "" for non-nullable columns, null for nullable ones.
        for (int i = 0; i < t.Columns.Count; i++)
            if (t.Columns[i].Masked && row[i] is not null)
                row[i] = t.Columns[i].Nullable ? null : "";

        return row;
    }

    private static Func<DbDataReader, int, object?> Getter(Type providerType)
    {
        // The cache key is the underlying type, so int and int? share one getter; nulls never
        // reach it because IsDBNull is checked first.
        var type = Nullable.GetUnderlyingType(providerType) ?? providerType;
        return Getters.GetOrAdd(type, static t =>
        {
            // Closes over no local state, so it really is a single instance per type.
            var r = Expression.Parameter(typeof(DbDataReader), "r");
            var i = Expression.Parameter(typeof(int), "i");

            // Convert boxes value-type results to fit the object return.
            var body = (Expression)Expression.Convert(
                Expression.Call(r, GetFieldValue.MakeGenericMethod(t), i), typeof(object));

            return Expression.Lambda<Func<DbDataReader, int, object?>>(body, r, i).Compile();
        });
    }
}
