/*
 * Keeps a local SQLite queue of remote commands plus a small key/value table for counters and the
 * copy cursor. Add reserves an optional negative temporary id and inserts a 'queued' row in one
 * transaction. MarkSent then ties the row, by Idem, to the id the hub gave it, and SetStatus
 * updates rows by that hub id with the hub's result. Each method opens and closes its own
 * connection. Every write except SetCursor raises Changed when it finishes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

public sealed class RemoteOutbox
{
    /// <summary>Raised after any change to the Outbox file (queue, send, result) so open screens can refresh.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Connection string shared by every Open call; built once in the constructor with pooling
    /// disabled.
    /// </summary>
    private readonly string _cs;

    public RemoteOutbox(string path)
    {
        // Creates the folder for the database file first, because SQLite creates the file but not
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling off: connections are always used within a single using block and closed;
        // pooled connections would keep the file locked on some Windows setups.
        _cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        using var c = Open();
        // Idempotent schema: IF NOT EXISTS lets every construction run this against an existing
        // file, and the UNIQUE Idem makes a second insert of the same command fail instead of
        // duplicating it.
        Exec(c, """
            CREATE TABLE IF NOT EXISTS Outbox (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Idem TEXT NOT NULL UNIQUE, Kind TEXT NOT NULL, HubLabel TEXT NOT NULL,
                Summary TEXT NOT NULL, Json TEXT NOT NULL, TempId INTEGER NULL, CreatedUtc TEXT NOT NULL, HubId INTEGER NULL,
                Status TEXT NOT NULL, Message TEXT NULL, RealId INTEGER NULL, DocNo TEXT NULL, UpdatedUtc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS OutboxMeta (K TEXT PRIMARY KEY, V TEXT NOT NULL);
            """);
    }

    private SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] ps)
    {
        using var cm = c.CreateCommand();
        cm.CommandText = sql;
        // Null values become DBNull.Value so they are stored as SQL NULL.
        foreach (var (n, v) in ps) cm.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cm.ExecuteNonQuery();
    }

    /// <summary>Queues a command; for creating commands also reserves a temporary document number ("reserve" = counter only,
    /// the gap is never used again, like a cancelled invoice).</summary>
    public OutboxItem Add(RemoteCommand cmd, RemoteEntry entry, bool needsTempId)
    {
        using var c = Open();
        // One transaction covers reading the counter, inserting the row and lowering the counter,
        // so they are committed together or not at all.
        using var tx = c.BeginTransaction();
        int? tempId = null;
        if (needsTempId)
        {
            using var m = c.CreateCommand();
            m.Transaction = tx;
            m.CommandText = "SELECT V FROM OutboxMeta WHERE K = 'minTemp'";
            // Temp ids count down from the lowest one reserved so far: with no stored value this
            // gives -1, with a stored "-3" it gives -4. Numbers are never handed out again, even
            // if the row is later cancelled.
            tempId = (m.ExecuteScalar() as string) is { } s && int.TryParse(s, out var v) ? v - 1 : 0 - 1;
        }
        // Set on the command before it is serialized below, so the stored Json carries the
        // temporary id too.
        cmd.TempId = tempId;
        var now = DateTime.UtcNow;
        var item = new OutboxItem
        {
            Idem = cmd.Idem, Kind = entry.Kind, HubLabel = entry.HubLabel, Summary = cmd.Summary ?? "",
            Json = JsonSerializer.Serialize(cmd, RemoteCodec.Json),
            TempId = tempId, CreatedUtc = now, UpdatedUtc = now,
        };
        using (var cm = c.CreateCommand())
        {
            cm.Transaction = tx;
            // last_insert_rowid in the same command returns the new row's Id without a second
            // query.
            cm.CommandText = """
                INSERT INTO Outbox (Idem, Kind, HubLabel, Summary, Json, TempId, CreatedUtc, Status, UpdatedUtc)
                VALUES ($idem, $kind, $label, $summary, $json, $temp, $now, 'queued', $now);
                SELECT last_insert_rowid();
                """;
            cm.Parameters.AddWithValue("$idem", item.Idem);
            cm.Parameters.AddWithValue("$kind", item.Kind);
            cm.Parameters.AddWithValue("$label", item.HubLabel);
            cm.Parameters.AddWithValue("$summary", item.Summary);
            cm.Parameters.AddWithValue("$json", item.Json);
            cm.Parameters.AddWithValue("$temp", (object?)tempId ?? DBNull.Value);
            // Round-trip "O" format, which List parses back with DateTimeStyles.RoundtripKind so
            // the UTC kind survives.
            cm.Parameters.AddWithValue("$now", now.ToString("O"));
            item.Id = (long)cm.ExecuteScalar()!;
        }
        // Only Add calls that reserved an id move the stored counter.
        if (tempId is { } t)
        {
            using var u = c.CreateCommand();
            u.Transaction = tx;
            u.CommandText = "INSERT INTO OutboxMeta (K, V) VALUES ('minTemp', $v) ON CONFLICT(K) DO UPDATE SET V = $v";
            u.Parameters.AddWithValue("$v", t.ToString());
            u.ExecuteNonQuery();
        }
        tx.Commit();
        // Raised after Commit, so listeners that reread the file see the new row.
        Changed?.Invoke();
        return item;
    }

    /// <summary>
    /// Returns rows newest first, at most limit of them; openOnly keeps only the five unfinished
    /// statuses that OpenCount also counts.
    /// </summary>
    public List<OutboxItem> List(bool openOnly = false, int limit = 500)
    {
        using var c = Open();
        using var cm = c.CreateCommand();
        cm.CommandText = "SELECT Id, Idem, Kind, HubLabel, Summary, Json, TempId, CreatedUtc, HubId, Status, Message, RealId, DocNo, UpdatedUtc FROM Outbox "
            + (openOnly ? "WHERE Status IN ('queued','pending','applying','waiting_approval','check') " : "")
            + $"ORDER BY Id DESC LIMIT {limit}";
        using var r = cm.ExecuteReader();
        var list = new List<OutboxItem>();
        while (r.Read())
        {
            // Nullable columns are checked with IsDBNull before reading, so missing hub results
            // come back as null.
            list.Add(new OutboxItem
            {
                Id = r.GetInt64(0), Idem = r.GetString(1), Kind = r.GetString(2), HubLabel = r.GetString(3),
                Summary = r.GetString(4), Json = r.GetString(5),
                TempId = r.IsDBNull(6) ? null : r.GetInt32(6),
                CreatedUtc = DateTime.Parse(r.GetString(7), null, DateTimeStyles.RoundtripKind),
                HubId = r.IsDBNull(8) ? null : r.GetInt64(8),
                Status = r.GetString(9),
                Message = r.IsDBNull(10) ? null : r.GetString(10),
                RealId = r.IsDBNull(11) ? null : r.GetInt32(11),
                DocNo = r.IsDBNull(12) ? null : r.GetString(12),
                UpdatedUtc = DateTime.Parse(r.GetString(13), null, DateTimeStyles.RoundtripKind),
            });
        }
        return list;
    }

    /// <summary>Commands still waiting to be sent, oldest first.</summary>
    public List<OutboxItem> Unsent() => List(openOnly: true).Where(i => i.Status == "queued").OrderBy(i => i.Id).ToList();

    /// <summary>
    /// Records the hub id for the row with this Idem; the status changes only while the row is
    /// still 'queued', so a row already moved on keeps its later status.
    /// </summary>
    public void MarkSent(string idem, long hubId, string status)
    {
        using var c = Open();
        Exec(c, "UPDATE Outbox SET HubId = $h, Status = CASE WHEN Status = 'queued' THEN $s ELSE Status END, UpdatedUtc = $now WHERE Idem = $i",
            ("$h", hubId), ("$s", status), ("$now", DateTime.UtcNow.ToString("O")), ("$i", idem));
        Changed?.Invoke();
    }

    /// <summary>
    /// Matches on HubId, so only rows already passed through MarkSent are touched. COALESCE keeps
    /// earlier Message, RealId and DocNo when the result or a field is null; with a null result
    /// only Status and UpdatedUtc change.
    /// </summary>
    public void SetStatus(long hubId, string status, RemoteResult? result)
    {
        using var c = Open();
        Exec(c, "UPDATE Outbox SET Status = $s, Message = COALESCE($m, Message), RealId = COALESCE($r, RealId), DocNo = COALESCE($d, DocNo), UpdatedUtc = $now WHERE HubId = $h",
            ("$s", status), ("$m", result?.Message), ("$r", result?.RealId), ("$d", result?.DocNo), ("$now", DateTime.UtcNow.ToString("O")), ("$h", hubId));
        Changed?.Invoke();
    }

    /// <summary>Cancels a command that has not been sent yet (e.g. an approval that came before the entry itself).</summary>
    public bool CancelUnsent(string idem)
    {
        using var c = Open();
        using var cm = c.CreateCommand();
        // Only a row still 'queued' can be cancelled; once sent, this updates nothing and returns
        // false.
        cm.CommandText = "UPDATE Outbox SET Status = 'cancelled', UpdatedUtc = $now WHERE Idem = $i AND Status = 'queued'";
        cm.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cm.Parameters.AddWithValue("$i", idem);
        // True only when exactly one row changed, and Changed is raised only in that case.
        var done = cm.ExecuteNonQuery() == 1;
        if (done) Changed?.Invoke();
        return done;
    }

    public long GetCursor()
    {
        using var c = Open();
        using var cm = c.CreateCommand();
        cm.CommandText = "SELECT V FROM OutboxMeta WHERE K = 'rev'";
        // Returns 0 when no cursor is stored yet or the stored text is not a number.
        return (cm.ExecuteScalar() as string) is { } s && long.TryParse(s, out var v) ? v : 0;
    }

    public void SetCursor(long rev)
    {
        using var c = Open();
        // Upsert of the 'rev' key; unlike the other writes this raises no Changed event.
        Exec(c, "INSERT INTO OutboxMeta (K, V) VALUES ('rev', $v) ON CONFLICT(K) DO UPDATE SET V = $v", ("$v", rev.ToString()));
    }

    public int OpenCount()
    {
        using var c = Open();
        using var cm = c.CreateCommand();
        cm.CommandText = "SELECT COUNT(*) FROM Outbox WHERE Status IN ('queued','pending','applying','waiting_approval','check')";
        return Convert.ToInt32(cm.ExecuteScalar());
    }
}
