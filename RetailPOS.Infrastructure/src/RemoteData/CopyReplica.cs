using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.RemoteData;

/// <summary>
/// The operator's copy of a shop's sales database, kept in a separate SQLite
/// file. Dashboard, Reports and Copies read it like any other database. Rows are
/// only ever written all at once, one page of a table at a time, and only rows
/// that came from the shop server. There is no other path in.
///
/// The pages are kept in the same file so that applying a batch of pages is one
/// transaction. If it is cancelled, or the new pages do not match what they
/// claim, the file is exactly as it was before that batch.
/// </summary>
public sealed class CopyReplica
{
    private readonly string _path;
    private readonly CopyKey _key;
    private readonly string _shopId;

    public CopyReplica(string sqlitePath, CopyKey key, string shopId)
    {
        _path = sqlitePath;
        _key = key;
        _shopId = shopId;
    }

    public string Path => _path;

    /// <summary>
    /// A context over the replica, for the operator's reports.
    /// </summary>
    public SqliteRetailPosDbContext OpenContext()
    {
        var options = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ConnectionString)
            .Options;
        return new SqliteRetailPosDbContext(options);
    }

    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!;
        Directory.CreateDirectory(dir);

        // The sales tables and their indexes, created from the same model the
        // shop server uses. One migrator, no second schema to keep in sync and
        // able to drift.
        await using (var db = OpenContext())
        {
            await db.Database.MigrateAsync(ct);
        }

        // The copy's own bookkeeping sits alongside them, not inside the model.
        await using var c = await OpenAsync(ct);
        // Bookkeeping values are stored as text and parsed by the readers. A missing or unparsable
        // value reads as 0.
        await ExecAsync(c, null, "CREATE TABLE IF NOT EXISTS __RemoteCopyMeta (K TEXT PRIMARY KEY, V TEXT)");
        // One record per table and page. It holds the hash from the last apply of that page.
        await ExecAsync(c, null, "CREATE TABLE IF NOT EXISTS __RemoteCopyPages (T TEXT NOT NULL, P INTEGER NOT NULL, H TEXT NOT NULL, S INTEGER NOT NULL, PRIMARY KEY (T, P))");
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        // Foreign keys off, as on the shop: a child page is streamed by its own
        // hash and is free to arrive before the parent it points at.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            Pooling = false,
            DefaultTimeout = 30,
        }.ConnectionString);
        await c.OpenAsync(ct);
        // SQLite keeps this setting per connection, so it is set on every open.
        await ExecAsync(c, null, "PRAGMA foreign_keys = OFF");
        return c;
    }

    private static async Task ExecAsync(SqliteConnection c, SqliteTransaction? tx, string sql)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<string?> GetMetaAsync(string key, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT V FROM __RemoteCopyMeta WHERE K = $k";
        cmd.Parameters.AddWithValue("$k", key);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    private static async Task SetMetaAsync(SqliteConnection c, SqliteTransaction tx, string key, string value)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO __RemoteCopyMeta (K, V) VALUES ($k, $v) ON CONFLICT(K) DO UPDATE SET V = excluded.V";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>The point copying has reached, 0 on a copy never pulled.</summary>
    public async Task<long> CursorAsync(CancellationToken ct = default)
        => long.TryParse(await GetMetaAsync("cursor", ct), out var v) ? v : 0;

    /// <summary>
    /// Fetches pages in batches and applies each batch in its own transaction,
    /// so a long catch-up can be interrupted between batches and what was
    /// applied before is not disturbed.
    /// </summary>
    public async Task<PullResult> PullAsync(IHubApi hub, CancellationToken ct = default)
    {
        await using var db = OpenContext();
        var catalog = CopyCatalog.For(db);

        var applied = 0;
        var deleted = 0;
        var cursor = await CursorAsync(ct);
        var gen = int.TryParse(await GetMetaAsync("generation", ct), out var g) ? g : 0;
        var wiped = false;

        while (true)
        {
            var hp = await hub.GetPagesAsync(cursor, 200, ct);

            // This is checked only when the server sends a model hash. Nothing from this batch is
            // written, so the stored cursor stays where it was.
            if (hp.Model is not null && hp.Model != catalog.ModelHash)
                return new PullResult(applied, deleted, wiped, true, cursor,
                    "The shop runs a different program version. Update this laptop and the shop PC to the same version.");

            // A generation different from the stored one means the server was reset. A copy with
            // no stored generation counts as 0. The copy is emptied, and the pull starts again
            // from cursor 0 under the new generation before anything is applied.
            if (hp.Generation != gen)
            {
                await WipeAsync(db, catalog, hp.Generation, ct);
                gen = hp.Generation;
                cursor = 0;
                wiped = true;
                continue;
            }

            // An empty reply ends the pull without a transaction, so neither the cursor nor
            // appliedUtc changes.
            if (hp.Pages.Count == 0)
                break;

            // The cursor is saved inside the same transaction as the batch's pages. A pull cut
            // short resumes from the last committed batch, and no batch is applied twice or
            // skipped.
            var r = await ApplyAsync(db, catalog, hp.Pages, setCursor: hp.Next, ct);
            applied += r.Applied;
            deleted += r.Deleted;
            cursor = hp.Next;

            // When the server reports no more pages, the cursor already points past the last
            // batch.
            if (!hp.More)
                break;
        }

        return new PullResult(applied, deleted, wiped, false, cursor, null);
    }

    /// <summary>
    /// The reset on the server changed the identifiers every row carries, so
    /// every page is gone. Cleared here, in its own transaction, so a copy that
    /// is interrupted after a reset is empty rather than a mixture.
    /// </summary>
    private async Task WipeAsync(RetailPOS.Infrastructure.Persistence.SqliteRetailPosDbContext db, CopyCatalog catalog, int generation, CancellationToken ct)
    {
        await using var c = await OpenAsync(ct);
        await using var tx = c.BeginTransaction();
        foreach (var t in catalog.Tables)
            await ExecAsync(c, tx, "DELETE FROM " + CopyReader.Quote(db, t));
        // Page records go with the rows, and the cursor is reset in the same transaction. An
        // interrupted wipe leaves the old copy whole.
        await ExecAsync(c, tx, "DELETE FROM __RemoteCopyPages");
        await SetMetaAsync(c, tx, "generation", generation.ToString());
        await SetMetaAsync(c, tx, "cursor", "0");
        await tx.CommitAsync(ct);
    }

    private async Task<(int Applied, int Deleted)> ApplyAsync(RetailPOS.Infrastructure.Persistence.SqliteRetailPosDbContext db, CopyCatalog catalog, IReadOnlyList<HubPage> pages, long? setCursor, CancellationToken ct)
    {
        await using var c = await OpenAsync(ct);
        await using var tx = c.BeginTransaction();

        var applied = 0;
        var deleted = 0;

        foreach (var hp in pages)
        {
            // A table this version does not know is skipped. Its page is neither written nor
            // recorded.
            var t = catalog.Find(hp.T);
            if (t is null)
                continue;

            // Empty the range this page covers before it is written, so rows
            // the source no longer has do not stay behind.
            await ClearPageAsync(db, c, tx, t, hp.P);

            if (hp.X || hp.D is null)
            {
                // Nothing is here for this page. The range was just emptied
                // above; its record is dropped as well.
                await using var del = c.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM __RemoteCopyPages WHERE T = $t AND P = $p";
                del.Parameters.AddWithValue("$t", t.Name);
                del.Parameters.AddWithValue("$p", hp.P);
                await del.ExecuteNonQueryAsync(ct);
                deleted++;
                continue;
            }

            // The hash returned here is what VerifyAsync later compares against. If opening or
            // inserting throws, the transaction is disposed uncommitted and the whole batch is
            // rolled back.
            var (h, doc) = _key.OpenPage(_shopId, hp.T, hp.P, hp.Bytes);
            using (doc)
                await InsertRowsAsync(db, c, tx, t, doc.RootElement, ct);

            await using var up = c.CreateCommand();
            up.Transaction = tx;
            up.CommandText = "INSERT INTO __RemoteCopyPages (T, P, H, S) VALUES ($t, $p, $h, $s) "
                           + "ON CONFLICT(T, P) DO UPDATE SET H = excluded.H, S = excluded.S";
            up.Parameters.AddWithValue("$t", t.Name);
            up.Parameters.AddWithValue("$p", hp.P);
            up.Parameters.AddWithValue("$h", h);
            up.Parameters.AddWithValue("$s", hp.S);
            await up.ExecuteNonQueryAsync(ct);
            applied++;
        }

        // VerifyAsync passes null here, so repairs never move the pull cursor.
        if (setCursor is { } next)
            await SetMetaAsync(c, tx, "cursor", next.ToString());
        // The round-trip "o" format keeps the UTC kind and full precision.
        await SetMetaAsync(c, tx, "appliedUtc", DateTime.UtcNow.ToString("o"));

        await tx.CommitAsync(ct);
        return (applied, deleted);
    }

    private static async Task ClearPageAsync(RetailPOS.Infrastructure.Persistence.SqliteRetailPosDbContext db, SqliteConnection c, SqliteTransaction tx, CopyTable t, int page)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        if (t.Paging == CopyPaging.WholeTable)
            cmd.CommandText = "DELETE FROM " + CopyReader.Quote(db, t);
        else
        {
            var id = CopyReader.QuoteColumn(db, t.Columns[t.IdColumn].Name);
            var (lo, hi) = CopyCatalog.RangeOf(page);
            // Page 0 takes every id below 1, zero and negatives included. Other pages take the
            // inclusive range from RangeOf.
            cmd.CommandText = page == 0
                ? $"DELETE FROM {CopyReader.Quote(db, t)} WHERE {id} < 1"
                : $"DELETE FROM {CopyReader.Quote(db, t)} WHERE {id} BETWEEN {lo} AND {hi}";
        }
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task InsertRowsAsync(RetailPOS.Infrastructure.Persistence.SqliteRetailPosDbContext db, SqliteConnection c, SqliteTransaction tx, CopyTable t, System.Text.Json.JsonElement page, CancellationToken ct)
    {
        var names = page.GetProperty("c").EnumerateArray().Select(e => e.GetString()!).ToList();
        // Every incoming column must exist in this model. One unknown column throws and rolls back
        // the whole batch.
        var map = names.Select(n => t.Columns.FirstOrDefault(x => x.Name == n)
            ?? throw new InvalidOperationException($"Column {t.Name}.{n} is not in this program version.")).ToList();

        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT INTO {CopyReader.Quote(db, t)} ({string.Join(", ", names.Select(n => CopyReader.QuoteColumn(db, n)))}) "
                        + $"VALUES ({string.Join(", ", names.Select((_, i) => "$p" + i))})";

        foreach (var r in page.GetProperty("r").EnumerateArray())
        {
            // One command is reused for every row. Its parameters are rebuilt per row.
            cmd.Parameters.Clear();
            var i = 0;
            // Values are positional. The i-th value goes to the i-th name in "c" and its mapped
            // column.
            foreach (var v in r.EnumerateArray())
            {
                var col = map[i];
                var value = CopyValues.Read(v, col.ModelType);
                // The parameter is built through the column's EF mapping, so values are stored as
                // EF itself would store them.
                cmd.Parameters.Add(col.Mapping.CreateParameter(cmd, "$p" + i, value, col.Nullable, System.Data.ParameterDirection.Input));
                i++;
            }
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Reads every page of the copy and checks it against the hash recorded
    /// when it was applied. A page whose content does not match, or a recorded
    /// page that no longer holds any rows, is fetched again from the server.
    /// Rows on a page that was never recorded are removed.
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(IHubApi hub, CancellationToken ct = default)
    {
        await using var db = OpenContext();
        var catalog = CopyCatalog.For(db);

        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        await using (var c = await OpenAsync(ct))
        {
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT T, P, H FROM __RemoteCopyPages";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                expected[CopyState.Key(r.GetString(0), r.GetInt32(1))] = r.GetString(2);
        }

        var refetch = new List<(string T, int P)>();
        var extra = new List<(CopyTable T, int P)>();

        var checkedPages = 0;
        foreach (var t in catalog.Tables)
        {
            // Seen is per table, because page numbers repeat across tables.
            var seen = new HashSet<int>();
            await CopyReader.ReadTableAsync(db, t, page =>
            {
                checkedPages++;
                seen.Add(page.Page);
                var key = CopyState.Key(t.Name, page.Page);
                // Rows on a page with no record are removed, not fetched again.
                if (!expected.TryGetValue(key, out var want))
                    extra.Add((t, page.Page));
                else if (want != CopyPage.Hash(page.Canonical()))
                    refetch.Add((t.Name, page.Page));
                return Task.CompletedTask;
            }, ct);

            // A page that was recorded but holds no rows any more is fetched
            // again.
            var prefix = t.Name + "|";
            foreach (var k in expected.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)))
            {
                var p = int.Parse(k.AsSpan(prefix.Length), System.Globalization.NumberStyles.Integer);
                if (!seen.Contains(p))
                    refetch.Add((t.Name, p));
            }
        }

        // Unrecorded pages are cleared together in one transaction before any refetch.
        if (extra.Count > 0)
        {
            await using var c = await OpenAsync(ct);
            await using var tx = c.BeginTransaction();
            foreach (var (t, p) in extra)
                await ClearPageAsync(db, c, tx, t, p);
            await tx.CommitAsync(ct);
        }

        var repaired = 0;
        // Refetches go in batches of 200, each applied in its own transaction. A failure keeps the
        // batches already repaired.
        for (var i = 0; i < refetch.Count; i += 200)
        {
            var got = await hub.FetchPagesAsync(refetch.Skip(i).Take(200).ToList(), ct);
            // ApplyAsync empties each page's range before inserting, so mismatched rows are
            // replaced rather than duplicated.
            repaired += (await ApplyAsync(db, catalog, got, null, ct)).Applied;
        }

        // Removed counts pages, not rows.
        return new VerifyResult(checkedPages, repaired, extra.Count);
    }
}

#if LEGACY_DUPLICATE
// PullResult.cs and VerifyResult.cs hold these records; the client reads PullResult.ModelMismatch.
public sealed record PullResult(int Applied, int Deleted, bool Wiped, bool VersionMismatch, long Cursor, string? Notice);
public sealed record VerifyResult(int CheckedPages, int Repaired, int Removed);
#endif
