using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// "Upgrade database" - one-shot migration of a working till's SQLite data into a SQL Server
/// database, using the app's typed entities and <see cref="RetailPosDbContext"/>.
///
/// <para>Recovery: if the destination database did not exist beforehand and the schema could not
/// be applied, the database is dropped again. Once the schema is in place, an incomplete marker
/// table is written before the first row is copied and deleted again by a successful finish: if it
/// is still there the next time the same SQL Server database is used, the previous attempt did not
/// finish, and its copied rows are cleared before copying again. The SQLite original is never
/// modified.</para>
/// </summary>
public class DatabaseUpgradeService : IDatabaseUpgradeService
{
    private readonly RetailPosDbContext _db;
    internal const string IncompleteMarkerTable = "__RetailPOSUpgradeIncomplete";

    public DatabaseUpgradeService(RetailPosDbContext db) => _db = db;

    public async Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString, CancellationToken ct = default)
    {
        try
        {
            var options = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>().UseSqlServer(connectionString).Options;
            // Opening and closing a connection checks that the server and credentials work,
            // without touching schema or data.
            await using var testDb = new SqlServerRetailPosDbContext(options);
            await testDb.Database.OpenConnectionAsync(ct);
            await testDb.Database.CloseConnectionAsync();
            return new DatabaseUpgradeResultDto(true, "Connected.");
        }
        catch (Exception ex)
        {
            // Any failure, including a malformed connection string, comes back as a failed result
            // with its message instead of being thrown.
            return new DatabaseUpgradeResultDto(false, ex.Message);
        }
    }

    public async Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress, CancellationToken ct = default)
    {
        // Only a SQLite source can be upgraded; any other provider returns before the destination
        // is touched.
        if (!_db.Database.IsSqlite())
            return new DatabaseUpgradeResultDto(false, "This install is not running on SQLite - there is nothing to upgrade.");

        var options = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>().UseSqlServer(connectionString).Options;
        await using var destDb = new SqlServerRetailPosDbContext(options);
        Exception? failure = null;
        bool resumingFromPreviousAttempt = false, schemaCreated = false;

        progress?.Report(new DatabaseUpgradeProgressDto("Checking destination database"));
        // This records whether the destination existed beforehand, which later decides whether a
        // failed run may drop it.
        bool destExists = await destDb.Database.CanConnectAsync(ct);
        if (destExists)
        {
            var applied = await destDb.Database.GetAppliedMigrationsAsync(ct);
            if (applied.Any())
            {
                // Migrations are applied but no marker table exists, so the database is either in
                // use or a finished upgrade; it is refused instead of overwritten.
                if (!await HasIncompleteMarkerAsync(destDb, ct))
                    return new DatabaseUpgradeResultDto(false, "The destination database already has QuadeLia tables set up. Point the upgrade at a new, empty database instead.");
                resumingFromPreviousAttempt = true;
            }
        }

        // Owned types share their owner's table and are saved with it, so only non-owned types are
        // copied and counted.
        var entityTypes = _db.Model.GetEntityTypes().Where(e => !e.IsOwned()).ToList();
        int totalTables = entityTypes.Count, tablesDone = 0;

        try
        {
            progress?.Report(new DatabaseUpgradeProgressDto("Creating schema on SQL Server"));
            await destDb.Database.MigrateAsync(ct);

            // The marker is written after the schema and before the first row, so any later
            // failure leaves it in place for the next run to detect.
            await WriteIncompleteMarkerAsync(destDb, ct);
            // From here on the database is never dropped on failure, since it now carries the
            // marker and can be cleared and rerun.
            schemaCreated = true;

            // Constraints are switched off before any copy or clear, so tables can be emptied and
            // filled in model order without regard to foreign key order.
            await SetAllConstraintsAsync(destDb, enable: false, ct);

            if (resumingFromPreviousAttempt)
            {
                progress?.Report(new DatabaseUpgradeProgressDto("Clearing the previous, unfinished attempt", 0, totalTables));
                // The earlier attempt may have copied some tables fully and others partly, so
                // every mapped table is emptied before copying starts again.
                await ClearCopiedRowsAsync(destDb, ct);
            }

            foreach (var entityType in entityTypes)
            {
                ct.ThrowIfCancellationRequested();
                // The CLR type name is only used for progress text when no table name is mapped.
                var tableName = entityType.GetTableName() ?? entityType.ClrType.Name;
                progress?.Report(new DatabaseUpgradeProgressDto("Copying data", tablesDone, totalTables, tableName));
                await CopyTableAsync(entityType, destDb, ct);
                tablesDone++;
            }

            progress?.Report(new DatabaseUpgradeProgressDto("Re-enabling constraints and verifying", tablesDone, totalTables));
            // Re-enabling WITH CHECK re-validates every existing row, so orphaned foreign keys in
            // the copied data make this throw and the run counts as failed.
            await SetAllConstraintsAsync(destDb, enable: true, ct);
            // Counts ignore query filters on both sides, matching the copy, so hidden rows are
            // compared too.
            var mismatch = await FindRowCountMismatchAsync(entityTypes, destDb, ct);
            if (mismatch != null)
                return new DatabaseUpgradeResultDto(false,
                    $"Row count mismatch on \"{mismatch}\" after copying - the upgrade did not complete successfully. Your original SQLite database was not modified and the app is still connected to it; nothing has changed for your till. The SQL Server database is marked as unfinished, so you can run the upgrade again against it.");

            await RemoveIncompleteMarkerAsync(destDb, ct);
        }
        catch (Exception ex)
        {
            // Errors are caught so that clean-up can run and the user gets a result instead of an
            // exception.
            failure = ex;
        }

        if (failure is not null)
        {
            // Only a database this run created, and that never got its schema, is dropped; an
            // existing database is never dropped here.
            if (!destExists && !schemaCreated)
            {
                // The database did not exist before this attempt and no schema was applied -
                // drop whatever the failed migration left behind.
                try { await destDb.Database.EnsureDeletedAsync(CancellationToken.None); } catch { /* best effort */ }
            }
            return new DatabaseUpgradeResultDto(false,
                $"The upgrade stopped part-way: {failure.Message} Your original SQLite database was not modified and the app is still connected to it; nothing has changed for your till. {(schemaCreated ? "The SQL Server database was marked as unfinished, so you can simply run the upgrade again against the same database." : "You can run the upgrade again.")}");
        }

        progress?.Report(new DatabaseUpgradeProgressDto("Done", totalTables, totalTables));
        return new DatabaseUpgradeResultDto(true,
            "Upgrade complete. Every table, primary key, foreign key and index was recreated on SQL Server and all data was copied over. Your original SQLite database file was left untouched on disk as a backup.");
    }

    private static async Task<bool> HasIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct) =>
        (await destDb.Database.SqlQueryRaw<int>(
            @"SELECT COUNT(*) AS [Value] FROM sys.tables WHERE name = N'" + IncompleteMarkerTable + "'")
            .ToListAsync(ct)).FirstOrDefault() > 0;

    private static async Task WriteIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct) =>
        await destDb.Database.ExecuteSqlRawAsync(
            @"IF OBJECT_ID(N'dbo.__RetailPOSUpgradeIncomplete') IS NULL CREATE TABLE dbo.[" + IncompleteMarkerTable +
            @"] (StartedAtUtc datetime2 NOT NULL); INSERT INTO dbo.[" + IncompleteMarkerTable + @"] (StartedAtUtc) VALUES (SYSUTCDATETIME());", ct);

    private static async Task RemoveIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct) =>
        await destDb.Database.ExecuteSqlRawAsync(
            @"IF OBJECT_ID(N'dbo.__RetailPOSUpgradeIncomplete') IS NOT NULL DROP TABLE dbo.[" + IncompleteMarkerTable + @"];", ct);

    private async Task ClearCopiedRowsAsync(RetailPosDbContext destDb, CancellationToken ct)
    {
        // Distinct collapses entity types mapped to the same table, so each table is deleted from
        // once.
        var tableNames = _db.Model.GetEntityTypes().Where(e => !e.IsOwned())
            .Select(e => e.GetTableName()).Where(n => n != null).Distinct();
        foreach (var tableName in tableNames)
        {
            ct.ThrowIfCancellationRequested();
            await destDb.Database.ExecuteSqlRawAsync($"DELETE FROM [{tableName}]", ct);
        }
    }

    /// <summary>Disables (or re-enables with a check) every constraint on every mapped table, so
    /// rows can be copied table by table regardless of foreign key order.</summary>
    private async Task SetAllConstraintsAsync(RetailPosDbContext destDb, bool enable, CancellationToken ct)
    {
        var keyword = enable ? "WITH CHECK CHECK" : "NOCHECK";
        var tableNames = _db.Model.GetEntityTypes().Where(e => !e.IsOwned())
            .Select(e => e.GetTableName()).Where(n => n != null).Distinct();
        foreach (var tableName in tableNames)
        {
            ct.ThrowIfCancellationRequested();
            await destDb.Database.ExecuteSqlRawAsync($"ALTER TABLE [{tableName}] {keyword} CONSTRAINT ALL", ct);
        }
    }

    /// <summary>A table whose single-column key is generated on add keeps its source key values by
    /// turning IDENTITY_INSERT on around its batches, on one connection held open for the whole
    /// table - SQL Server only honours that setting on the connection that set it. Every other
    /// table goes through the same clone-and-batch-save path directly.</summary>
    private async Task CopyTableAsync(IEntityType entityType, RetailPosDbContext destDb, CancellationToken ct)
    {
        var tableName = entityType.GetTableName()!;
        var pk = entityType.FindPrimaryKey();
        // Only a single-column key generated on add counts as identity here; composite keys and
        // keys supplied by the app are inserted as they are.
        var hasIdentityKey = pk is not null && pk.Properties.Count == 1 &&
                             pk.Properties[0].ValueGenerated == ValueGenerated.OnAdd;
        // The entity CLR type is only known at run time, so the generic copy method is closed over
        // it by reflection.
        var method = GetType().GetMethod(nameof(CopyTableRowsAsync), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(entityType.ClrType);
        if (!hasIdentityKey)
        {
            await ((Task)method.Invoke(this, [destDb, ct])!);
            return;
        }

        // Opening the connection explicitly keeps it open across all batch saves, so the
        // IDENTITY_INSERT set on it still applies when the rows are inserted.
        await destDb.Database.OpenConnectionAsync(ct);
        try
        {
            await destDb.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] ON", ct);
            await ((Task)method.Invoke(this, [destDb, ct])!);
        }
        finally
        {
            // Clearing the flag may fail if the connection is already broken; the failure is
            // swallowed so the connection is still closed.
            try { await destDb.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] OFF", ct); }
            catch { /* clearing the flag is best-effort; the connection is closed next */ }
            await destDb.Database.CloseConnectionAsync();
        }
    }

    private async Task CopyTableRowsAsync<TEntity>(RetailPosDbContext destDb, CancellationToken ct) where TEntity : class
    {
        // IgnoreQueryFilters - rows that filtered reads hide (e.g. soft-deleted ones) must still come across.
        var rows = await _db.Set<TEntity>().IgnoreQueryFilters().AsNoTracking().ToListAsync(ct);
        if (rows.Count == 0) return;

        for (int i = 0; i < rows.Count; i += 200)
        {
            ct.ThrowIfCancellationRequested();
            var batch = rows.GetRange(i, Math.Min(200, rows.Count - i));
            destDb.Set<TEntity>().AddRange(batch);
            await destDb.SaveChangesAsync(ct);
            // Clearing the tracker after each save keeps the destination context from accumulating
            // every copied entity and re-checking them on the next SaveChanges.
            destDb.ChangeTracker.Clear();
        }
    }

    private async Task<string?> FindRowCountMismatchAsync(List<IEntityType> entityTypes, RetailPosDbContext destDb, CancellationToken ct)
    {
        foreach (var entityType in entityTypes)
        {
            ct.ThrowIfCancellationRequested();
            var method = GetType().GetMethod(nameof(CountRowsAsync), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(entityType.ClrType);
            var sourceCount = await ((Task<int>)method.Invoke(null, [_db, ct])!);
            var destCount = await ((Task<int>)method.Invoke(null, [destDb, ct])!);
            if (sourceCount != destCount)
                return entityType.GetTableName() ?? entityType.ClrType.Name;
        }
        return null;
    }

    private static async Task<int> CountRowsAsync<TEntity>(RetailPosDbContext db, CancellationToken ct) where TEntity : class
        => await db.Set<TEntity>().IgnoreQueryFilters().AsNoTracking().CountAsync(ct);
}
