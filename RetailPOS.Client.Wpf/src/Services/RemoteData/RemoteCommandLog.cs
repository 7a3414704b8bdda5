/*
 * Keeps the shop database's record of remote commands in one table, created with raw SQL for
 * either SQLite or SQL Server, so EnsureAsync must run before any other call. Every read and write
 * builds its SQL with {i} placeholders, which Bind turns into provider parameters before ExecAsync
 * or Query runs it. InsertAsync adds a row once per hub id. MoveAsync moves it between statuses,
 * UnreportedAsync picks it up while Reported is 0, and MarkReportedAsync sets the flag;
 * RealIdForAsync maps a device's temp id to its real id once applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Data.Sqlite;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Table of remote commands in the shop database, under both providers. Created with raw SQL.</summary>
public static class RemoteCommandLog
{
    /// <summary>
    /// The name is written straight into the SQL text of each statement below, and the DDL in
    /// EnsureAsync spells it out again, so both must change together.
    /// </summary>
    public const string Table = "RemoteDataCommandLog";

    /// <summary>Creates the table if it is missing. Idempotent raw SQL, safe to run at every start.</summary>
    public static async Task EnsureAsync(Infrastructure.Persistence.RetailPosDbContext db, CancellationToken ct = default)
    {
        // SQLite takes CREATE ... IF NOT EXISTS. Any other provider gets the SQL Server batch,
        // which checks OBJECT_ID for a user table and creates the index only together with the
        // table. HubId as primary key and Idem as UNIQUE make a repeated insert of either value
        // fail.
        if (db.Database.IsSqlite())
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS RemoteDataCommandLog (
                    HubId INTEGER NOT NULL PRIMARY KEY, Idem TEXT NOT NULL UNIQUE, DeviceId INTEGER NOT NULL, DeviceLabel TEXT NULL,
                    UserId INTEGER NOT NULL, UserName TEXT NULL, Kind TEXT NOT NULL, Summary TEXT NULL, CommandJson TEXT NOT NULL,
                    Status TEXT NOT NULL, Message TEXT NULL, TempId INTEGER NULL, RealId INTEGER NULL, DocNo TEXT NULL,
                    ReceivedUtc TEXT NOT NULL, DecidedUtc TEXT NULL, DecidedBy TEXT NULL, Reported INTEGER NOT NULL DEFAULT 0);
                CREATE INDEX IF NOT EXISTS IX_RemoteDataCommandLog_Temp ON RemoteDataCommandLog (DeviceId, TempId);
                """, ct);
        else
            await db.Database.ExecuteSqlRawAsync("""
                IF OBJECT_ID(N'dbo.RemoteDataCommandLog', N'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.RemoteDataCommandLog (
                        HubId BIGINT NOT NULL PRIMARY KEY, Idem NVARCHAR(64) NOT NULL UNIQUE, DeviceId INT NOT NULL, DeviceLabel NVARCHAR(150) NULL,
                        UserId INT NOT NULL, UserName NVARCHAR(200) NULL, Kind NVARCHAR(60) NOT NULL, Summary NVARCHAR(400) NULL, CommandJson NVARCHAR(MAX) NOT NULL,
                        Status NVARCHAR(16) NOT NULL, Message NVARCHAR(MAX) NULL, TempId INT NULL, RealId INT NULL, DocNo NVARCHAR(60) NULL,
                        ReceivedUtc DATETIME2 NOT NULL, DecidedUtc DATETIME2 NULL, DecidedBy NVARCHAR(200) NULL, Reported INT NOT NULL DEFAULT 0);
                    CREATE INDEX IX_RemoteDataCommandLog_Temp ON dbo.RemoteDataCommandLog (DeviceId, TempId);
                END
                """, ct);
    }

    // Every value is passed as a DbParameter, never inlined into the SQL.
    private static Task<int> ExecAsync(
        Infrastructure.Persistence.RetailPosDbContext db, string sql, object?[] values, CancellationToken ct)
    {
        object?[] ps;
        // The SQL handed on has no {i} placeholders left, so EF uses the DbParameter objects as
        // they are.
        return db.Database.ExecuteSqlRawAsync(Bind(db, sql, values, out ps), ps, ct);
    }

    /// <summary>
    /// Returns an unexecuted query that callers materialise with ToListAsync. For a scalar T the
    /// column must be aliased Value, which is why the count and RealId queries use AS Value.
    /// </summary>
    private static IQueryable<T> Query<T>(
        Infrastructure.Persistence.RetailPosDbContext db, string sql, params object?[] values)
    {
        object?[] ps;
        return db.Database.SqlQueryRaw<T>(Bind(db, sql, values, out ps), ps);
    }

    // Rewrites every {i} placeholder to a connection parameter of the open provider.
    private static string Bind(
        Infrastructure.Persistence.RetailPosDbContext db, string sql, object?[] values, out object?[] ps)
    {
        var list = new List<object?>();
        // The command exists only to create parameters of the open provider's type and is disposed
        // on return; the parameters themselves are kept in the list.
        using var cmd = db.Database.GetDbConnection().CreateCommand();
        for (int i = 0; i < values.Length; i++)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@rp" + i;
            // A null becomes DBNull.Value so the parameter sends SQL NULL, which the nullable
            // columns and the COALESCE calls in MoveAsync rely on.
            p.Value = values[i] ?? DBNull.Value;
            list.Add(p);
            // The callers' doubled braces leave literal {0}, {1} and so on in the text, and {1}
            // never matches inside {10}, because its closing brace must follow the digit. Example:
            // "WHERE HubId = {0} AND Status = {1}" with 42 and "Waiting" becomes "WHERE HubId =
            // @rp0 AND Status = @rp1", with @rp0 = 42 and @rp1 = "Waiting".
            sql = sql.Replace("{" + i + "}", "@rp" + i);
        }
        ps = list.ToArray();
        return sql;
    }

    /// <summary>
    /// The result list is materialised and its first item taken, giving null when no row has that
    /// hub id.
    /// </summary>
    public static async Task<RemoteLogRow?> GetAsync(Infrastructure.Persistence.RetailPosDbContext db, long hubId, CancellationToken ct = default) =>
        (await Query<RemoteLogRow>(db,
            $"SELECT HubId, Idem, DeviceId, DeviceLabel, UserId, UserName, Kind, Summary, CommandJson, Status, Message, TempId, RealId, DocNo, ReceivedUtc, DecidedUtc, DecidedBy, Reported FROM {Table} WHERE HubId = {{0}}",
            hubId).ToListAsync(ct)).FirstOrDefault();

    public static Task<List<RemoteLogRow>> ListAsync(
        Infrastructure.Persistence.RetailPosDbContext db, string? status, int take, CancellationToken ct = default)
    {
        // SQL Server limits with TOP (n) before the columns, SQLite with LIMIT n at the end; take
        // goes into the SQL text as a number. Without a status the highest hub ids come first, and
        // with a status the lowest come first.
        var top = db.Database.IsSqlite() ? "" : $"TOP ({take}) ";
        var lim = db.Database.IsSqlite() ? $" LIMIT {take}" : "";
        return status is null
            ? Query<RemoteLogRow>(db, $"SELECT {top}{Columns} FROM {Table} ORDER BY HubId DESC{lim}").ToListAsync(ct)
            : Query<RemoteLogRow>(db, $"SELECT {top}{Columns} FROM {Table} WHERE Status = {{0}} ORDER BY HubId{lim}", status).ToListAsync(ct);
    }

    /// <summary>
    /// Same order as the CREATE TABLE and the INSERT; these names are what SqlQueryRaw maps onto
    /// RemoteLogRow.
    /// </summary>
    private const string Columns =
        "HubId, Idem, DeviceId, DeviceLabel, UserId, UserName, Kind, Summary, CommandJson, Status, Message, TempId, RealId, DocNo, ReceivedUtc, DecidedUtc, DecidedBy, Reported";

    /// <summary>
    /// COUNT(*) always yields one row, so FirstOrDefault returns the count, which is 0 when no row
    /// has that status.
    /// </summary>
    public static async Task<int> CountAsync(Infrastructure.Persistence.RetailPosDbContext db, string status, CancellationToken ct = default) =>
        (await Query<int>(db, $"SELECT COUNT(*) AS Value FROM {Table} WHERE Status = {{0}}", status).ToListAsync(ct)).FirstOrDefault();

    /// <summary>
    /// The 18 values are listed in column order, so value i fills placeholder {i}. A duplicate
    /// HubId or Idem makes the insert throw from the table constraint.
    /// </summary>
    public static Task InsertAsync(Infrastructure.Persistence.RetailPosDbContext db, RemoteLogRow r, CancellationToken ct = default) =>
        ExecAsync(db,
            $"INSERT INTO {Table} (HubId, Idem, DeviceId, DeviceLabel, UserId, UserName, Kind, Summary, CommandJson, Status, Message, TempId, RealId, DocNo, ReceivedUtc, DecidedUtc, DecidedBy, Reported) " +
            $"VALUES ({{0}}, {{1}}, {{2}}, {{3}}, {{4}}, {{5}}, {{6}}, {{7}}, {{8}}, {{9}}, {{10}}, {{11}}, {{12}}, {{13}}, {{14}}, {{15}}, {{16}}, {{17}})",
            new object?[] { r.HubId, r.Idem, r.DeviceId, r.DeviceLabel, r.UserId, r.UserName, r.Kind, r.Summary, r.CommandJson,
            r.Status, r.Message, r.TempId, r.RealId, r.DocNo, r.ReceivedUtc, r.DecidedUtc, r.DecidedBy, r.Reported }, ct);

    /// <summary>Moves a command between states. Only moves from the expected state, so a command already
    /// moved elsewhere is left unchanged; returns false then.</summary>
    public static async Task<bool> MoveAsync(
        Infrastructure.Persistence.RetailPosDbContext db, long hubId, string from, string to,
        string? message = null, int? realId = null, string? docNo = null, string? decidedBy = null, CancellationToken ct = default)
    {
        // The Status = {7} condition makes this compare-and-set. Example: MoveAsync(42, "Waiting",
        // "Applied", realId: 7) updates a Waiting row and returns true; a repeat then finds
        // Applied, matches nothing and returns false. COALESCE keeps the stored Message, RealId,
        // DocNo and DecidedBy when an argument is null. DecidedUtc is always stamped, and Reported
        // drops back to 0 so UnreportedAsync returns the row again.
        var n = await ExecAsync(db,
            $"UPDATE {Table} SET Status = {{0}}, Message = COALESCE({{1}}, Message), RealId = COALESCE({{2}}, RealId), DocNo = COALESCE({{3}}, DocNo), DecidedBy = COALESCE({{4}}, DecidedBy), DecidedUtc = {{5}}, Reported = 0 WHERE HubId = {{6}} AND Status = {{7}}",
            new object?[] { to, message, realId, docNo, decidedBy, DateTime.UtcNow, hubId, from }, ct);
        // HubId is the primary key, so at most one row can change.
        return n == 1;
    }

    /// <summary>
    /// Sets the flag whatever the status; a later MoveAsync clears it again.
    /// </summary>
    public static Task MarkReportedAsync(Infrastructure.Persistence.RetailPosDbContext db, long hubId, CancellationToken ct = default) =>
        ExecAsync(db, $"UPDATE {Table} SET Reported = 1 WHERE HubId = {{0}}", new object?[] { hubId }, ct);

    /// <summary>Decided commands whose state has not been reported yet.</summary>
    public static async Task<List<RemoteLogRow>> UnreportedAsync(Infrastructure.Persistence.RetailPosDbContext db, CancellationToken ct = default) =>
        await Query<RemoteLogRow>(db,
            $"SELECT {Columns} FROM {Table} WHERE Reported = 0 AND Status IN ('Applied','Rejected','Declined','Check','Waiting') ORDER BY HubId").ToListAsync(ct);

    /// <summary>Real document id behind an applied temp id.</summary>
    public static async Task<int?> RealIdForAsync(Infrastructure.Persistence.RetailPosDbContext db, int deviceId, int tempId, CancellationToken ct = default) =>
        (await Query<int?>(db, $"SELECT RealId AS Value FROM {Table} WHERE DeviceId = {{0}} AND TempId = {{1}} AND Status = 'Applied'", deviceId, tempId)
            .ToListAsync(ct)).FirstOrDefault();
}
