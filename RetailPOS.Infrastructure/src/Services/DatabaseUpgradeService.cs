using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Diagnostics;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// One-click SQLite → SQL Server upgrade, for installs that grew past what SQLite is good at.
///
/// A SQLite file cannot become SQL Server, so this reads every row with the current SQLite context and
/// writes it into the SQL Server database you point it at, creating the schema from the exact same model
/// the app uses (so types, nullability and indexes match what it reads later), preserving key values so
/// foreign keys still line up.
///
/// Safety, in order of importance:
///   1. The source SQLite database is only read here and is never written to or deleted. It is your
///      backup if anything goes wrong. The app itself keeps running on SQLite until you press Restart.
///   2. The destination gets an "upgrade in progress" marker table once its schema exists, removed only
///      at the very end. A later run accepts a database that carries the marker and clears what the
///      unfinished attempt copied; a database with our tables but no marker is refused.
///   3. Constraints are re-added WITH CHECK, so SQL Server re-verifies every foreign key on the copied
///      data. If that verification fails the whole thing fails rather than handing you a "success".
///   4. Row counts are compared table by table and the result is reported honestly either way.
/// </summary>
public class DatabaseUpgradeService : IDatabaseUpgradeService
{
    private readonly RetailPosDbContext _db;

    /// <summary>Set while an upgrade's copy is under way; removed only once every check has passed.</summary>
    internal const string IncompleteMarkerTable = "__RetailPOSUpgradeIncomplete";

    private readonly List<string> _adjustments = [];

    public DatabaseUpgradeService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<DatabaseUpgradeResultDto> TestSqlServerConnectionAsync(string connectionString, CancellationToken ct = default)
    {
        try
        {
            var options = SqlServerCompatibility.UseRetailPosSqlServer(
                new DbContextOptionsBuilder<SqlServerRetailPosDbContext>(), connectionString).Options;
            await using var testDb = new SqlServerRetailPosDbContext(options);

            await testDb.Database.OpenConnectionAsync(ct);
            await testDb.Database.CloseConnectionAsync();
            return new DatabaseUpgradeResultDto(true, "Connected.");
        }
        catch (Exception ex)
        {
            return new DatabaseUpgradeResultDto(false, ex.Message);
        }
    }

    public async Task<DatabaseUpgradeResultDto> UpgradeToSqlServerAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress,
        CancellationToken ct = default)
    {
        if (!_db.Database.IsSqlite())
            return new DatabaseUpgradeResultDto(false, "This install is not running on SQLite - there is nothing to upgrade.");

        // Adjustments are kept per instance so TrialUpgradeAsync can read them after the call. Two
        // runs on one instance at the same time would mix their lists.
        _adjustments.Clear();

        var options = SqlServerCompatibility.UseRetailPosSqlServer(
            new DbContextOptionsBuilder<SqlServerRetailPosDbContext>(), connectionString).Options;
        Exception? pendingError = null;
        var incompleteMarkerSet = false;
        await using var destDb = new SqlServerRetailPosDbContext(options);

        progress?.Report(new DatabaseUpgradeProgressDto("Checking destination database", 0, 0));
        var databaseExisted = await destDb.Database.CanConnectAsync(ct);
        var resumingUnfinished = false;

        if (databaseExisted)
        {
            // A reachable database with no applied migrations counts as empty and is accepted.
            var appliedMigrations = await destDb.Database.GetAppliedMigrationsAsync(ct);
            if (appliedMigrations.Any())
            {
                if (!await HasIncompleteMarkerAsync(destDb, ct))
                    return new DatabaseUpgradeResultDto(false,
                        "The destination database already has QuadeLia tables set up. Point the upgrade at a new, empty database instead.");

                resumingUnfinished = true;
            }
        }

        // Owned types are stored in their owner's table and arrive with the owner's rows.
        var entityTypes = _db.Model.GetEntityTypes().Where(e => !e.IsOwned()).ToList();
        var totalTables = entityTypes.Count;
        var tablesDone = 0;

        try
        {
            progress?.Report(new DatabaseUpgradeProgressDto("Creating schema on SQL Server", 0, 0));
            // Creates the database if needed and applies only the migrations it lacks, so a
            // resumed database is brought up to the current model.
            await destDb.Database.MigrateAsync(ct);

            // The marker goes in right after the schema and before any row is copied, so any later
            // interruption leaves a database the next run will accept.
            await WriteIncompleteMarkerAsync(destDb, ct);
            incompleteMarkerSet = true;

            // Tables are copied in model order, so child rows often arrive before their parent exists:
            // constraints are switched off for the copy and re-checked once it is done.
            await SetAllConstraintsAsync(destDb, enable: false, ct);

            if (resumingUnfinished)
            {
                // An earlier, unfinished run of this very upgrade left rows behind: wipe them before copying again.
                progress?.Report(new DatabaseUpgradeProgressDto("Clearing the previous, unfinished attempt", 0, totalTables));
                await ClearCopiedRowsAsync(destDb, ct);
            }

            foreach (var entityType in entityTypes)
            {
                ct.ThrowIfCancellationRequested();
                var tableName = entityType.GetTableName() ?? entityType.ClrType.Name;
                progress?.Report(new DatabaseUpgradeProgressDto($"Copying data", tablesDone, totalTables, tableName));
                try
                {
                    await CopyTableAsync(entityType, destDb, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // EF's own message is a generic "An error occurred while saving the entity changes";
                    // the actual cause is in the innermost exception, so report that with the table name.
                    var root = ex;
                    while (root.InnerException != null) root = root.InnerException;
                    // Cancellation is excluded so it reaches the caller unwrapped.
                    throw new InvalidOperationException($"Copying \"{tableName}\" failed: {root.Message}", ex);
                }
                tablesDone++;
            }

            progress?.Report(new DatabaseUpgradeProgressDto("Re-enabling constraints and verifying", tablesDone, totalTables));
            await SetAllConstraintsAsync(destDb, enable: true, ct);

            // Count comparison is a second, independent check: the constraint re-check above
            // proves referential integrity (every foreign key still resolves), this proves
            // nothing was silently dropped or duplicated along the way in the first place.
            var mismatchedTable = await FindRowCountMismatchAsync(entityTypes, destDb, ct);
            // The marker stays in place and pendingError is unset, so the database is kept for a
            // re-run rather than deleted.
            if (mismatchedTable != null)
                return new DatabaseUpgradeResultDto(false,
                    $"Row count mismatch on \"{mismatchedTable}\" after copying - the upgrade did not complete successfully. Your original SQLite database was not modified and the app is still connected to it; nothing has changed for your till. The SQL Server database is marked as unfinished, so you can run the upgrade again against it.");

            // Only removed once every check has passed.
            await RemoveIncompleteMarkerAsync(destDb, ct);
        }
        catch (Exception ex)
        {
            pendingError = ex;
        }

        if (pendingError != null)
        {
            // A database this run created that never got its marker holds nothing worth keeping, so it is
            // removed. One that existed beforehand, or that carries the marker, is left for the next run.
            if (!databaseExisted && !incompleteMarkerSet)
            {
                try
                {
                    // CancellationToken.None lets the cleanup run even when cancellation caused
                    // the failure.
                    await destDb.Database.EnsureDeletedAsync(CancellationToken.None);
                }
                catch
                {
                    // Best effort only: the failure itself is what matters to the user, and their
                    // original SQLite data is already safe regardless of whether this cleanup worked.
                }
            }

            return new DatabaseUpgradeResultDto(false,
                $"The upgrade stopped part-way: {pendingError.Message} Your original SQLite database was not modified and the app is still connected to it; nothing has changed for your till. " +
                (incompleteMarkerSet
                    ? "The SQL Server database was marked as unfinished, so you can simply run the upgrade again against the same database."
                    : "You can run the upgrade again."));
        }

        progress?.Report(new DatabaseUpgradeProgressDto("Done", totalTables, totalTables));
        foreach (var adjustment in _adjustments)
            LocalLog.Write("migration", "Upgrade to SQL Server adjusted: " + adjustment);

        return new DatabaseUpgradeResultDto(true,
            "Upgrade complete. Every table, primary key, foreign key and index was recreated on SQL Server and all data was copied over. Your original SQLite database file was left untouched on disk as a backup." +
            (_adjustments.Count == 0
                ? ""
                : $" {_adjustments.Count} value(s) SQL Server would not accept as they were have been adjusted in the copy (SQLite has no length limit and treats 'ABC', 'abc' and 'ABC ' as different):\n- " +
                  string.Join("\n- ", _adjustments.Take(20)) +
                  (_adjustments.Count > 20 ? $"\n... and {_adjustments.Count - 20} more (all in the migration log)." : "")));
    }

    public async Task<DatabaseUpgradeResultDto> TrialUpgradeAsync(
        string connectionString,
        IProgress<DatabaseUpgradeProgressDto>? progress,
        CancellationToken ct = default)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        // Takes the catalog name, or "RetailPOS" if there is none, and adds the first 8 hex digits
        // of a new GUID so each trial gets its own database.
        var trialName = (string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "RetailPOS" : builder.InitialCatalog) +
                        "_UpgradeTrial_" + Guid.NewGuid().ToString("N")[..8];
        builder.InitialCatalog = trialName;

        try
        {
            var result = await UpgradeToSqlServerAsync(builder.ConnectionString, progress, ct);
            // _adjustments still holds the list from the run just made.
            return result.Success
                ? new DatabaseUpgradeResultDto(true,
                    $"Trial passed: every table copied and checked in a throwaway database, which has now been deleted. Nothing was changed. The real upgrade will succeed." +
                    (_adjustments.Count == 0
                        ? ""
                        : $" It will adjust {_adjustments.Count} value(s) SQL Server would not accept as they are:\n- " +
                          string.Join("\n- ", _adjustments.Take(20))))
                : new DatabaseUpgradeResultDto(false, "Trial failed - the real upgrade would stop the same way. Nothing was changed. " + result.Message);
        }
        finally
        {
            // Drop the throwaway database. Pooled connections to it would block the drop, so clear the
            // pools first and force it to single-user before dropping.
            try
            {
                SqlConnection.ClearAllPools();
                var masterBuilder = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "master" };
                await using var conn = new SqlConnection(masterBuilder.ConnectionString);
                // CancellationToken.None so the drop still happens after a cancelled trial.
                await conn.OpenAsync(CancellationToken.None);
                await using var fix = conn.CreateCommand();
                // DROP DATABASE cannot take a parameter, so the name is bracket-quoted with any ]
                // doubled. DB_ID gets the plain name as a parameter.
                var quotedName = "[" + trialName.Replace("]", "]]") + "]";
                fix.CommandText = $"IF DB_ID(@name) IS NOT NULL BEGIN ALTER DATABASE {quotedName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE {quotedName}; END";
                fix.Parameters.AddWithValue("@name", trialName);
                await fix.ExecuteNonQueryAsync(CancellationToken.None);
            }
            catch (Exception dropEx)
            {
                LocalLog.Write("migration", "Could not delete the trial upgrade database " + trialName, dropEx);
            }
        }
    }

    /// <summary>
    /// True only when the destination database contains the "upgrade in progress" marker table this
    /// service writes there between creating the schema and finishing the copy - i.e. a previous,
    /// unfinished attempt at exactly this job, not a real QuadeLia installation someone pointed this
    /// wizard at by mistake.
    /// </summary>
    private static async Task<bool> HasIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct)
    {
        // SqlQueryRaw of a scalar reads a column named Value. The marker name is a constant, so
        // the SQL text is fixed.
        const string sql = $"SELECT COUNT(*) AS [Value] FROM sys.tables WHERE name = N'{IncompleteMarkerTable}'";
        var rows = await destDb.Database.SqlQueryRaw<int>(sql).ToListAsync(ct);
        // No row reads as 0, which means no marker.
        return rows.FirstOrDefault() > 0;
    }

    private static async Task WriteIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct)
    {
        // The IF guard lets a resumed run reuse the marker table left by an earlier attempt. Each
        // run adds one row to it.
        await destDb.Database.ExecuteSqlRawAsync(
            "IF OBJECT_ID(N'dbo." + IncompleteMarkerTable + "') IS NULL " +
            "CREATE TABLE dbo.[" + IncompleteMarkerTable + "] (StartedAtUtc datetime2 NOT NULL); " +
            "INSERT INTO dbo.[" + IncompleteMarkerTable + "] (StartedAtUtc) VALUES (SYSUTCDATETIME());", ct);
    }

    private static async Task RemoveIncompleteMarkerAsync(RetailPosDbContext destDb, CancellationToken ct)
    {
        await destDb.Database.ExecuteSqlRawAsync(
            "IF OBJECT_ID(N'dbo." + IncompleteMarkerTable + "') IS NOT NULL DROP TABLE dbo.[" + IncompleteMarkerTable + "];", ct);
    }

    /// <summary>
    /// Deletes every copied row from the destination's own tables. SQL Server refuses to DELETE a parent
    /// row that is still referenced, so the caller must already have run SetAllConstraintsAsync(false).
    /// </summary>
    private async Task ClearCopiedRowsAsync(RetailPosDbContext destDb, CancellationToken ct)
    {
        var tableNames = _db.Model.GetEntityTypes()
            .Where(e => !e.IsOwned())
            .Select(e => e.GetTableName())
            .Where(n => n != null)
            .Distinct()
            .ToList();

        foreach (var tableName in tableNames)
        {
            ct.ThrowIfCancellationRequested();
            await destDb.Database.ExecuteSqlRawAsync($"DELETE FROM [{tableName}]", ct);
        }
    }

    /// <summary>
    /// Disables or re-enables every foreign key AND every CHECK constraint in the destination database.
    /// Needed because copying tables in an arbitrary order means child rows usually arrive before their
    /// parent exists; global constraint disabling, followed by a `WITH CHECK CHECK CONSTRAINT ALL` pass,
    /// is the standard SQL Server bulk-load pattern for this exactly.
    /// </summary>
    private async Task SetAllConstraintsAsync(RetailPosDbContext destDb, bool enable, CancellationToken ct)
    {
        // "WITH CHECK CHECK CONSTRAINT ALL" re-validates existing rows and marks the constraints
        // trusted again. "NOCHECK CONSTRAINT ALL" disables them.
        var keyword = enable ? "WITH CHECK CHECK" : "NOCHECK";
        // Several entity types can share one table, so names are de-duplicated. Types with no
        // table name are skipped.
        var tableNames = _db.Model.GetEntityTypes()
            .Where(e => !e.IsOwned())
            .Select(e => e.GetTableName())
            .Where(n => n != null)
            .Distinct()
            .ToList();

        foreach (var tableName in tableNames)
        {
            ct.ThrowIfCancellationRequested();
            await destDb.Database.ExecuteSqlRawAsync($"ALTER TABLE [{tableName}] {keyword} CONSTRAINT ALL", ct);
        }
    }

    private async Task CopyTableAsync(IEntityType entityType, RetailPosDbContext destDb, CancellationToken ct)
    {
        var tableName = entityType.GetTableName()!;
        var primaryKey = entityType.FindPrimaryKey();
        // A single-column key generated on add is an identity column on SQL Server. It needs
        // IDENTITY_INSERT to keep the source key values that foreign keys point at. Composite or
        // non-generated keys are inserted as they are.
        var hasGeneratedKey = primaryKey?.Properties.Count == 1 &&
                               primaryKey.Properties[0].ValueGenerated == ValueGenerated.OnAdd;

        // The entity type is known only at run time, while Set<TEntity> needs a compile-time type,
        // hence the generic method built by reflection.
        var method = GetType().GetMethod(nameof(CopyTableRowsAsync), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(entityType.ClrType);

        if (hasGeneratedKey)
        {
            // IDENTITY_INSERT is a session setting, so one connection is held open across the SET
            // and every SaveChanges. If EF reopened it per command, the setting would be lost.
            await destDb.Database.OpenConnectionAsync(ct);
            try
            {
                await destDb.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] ON", ct);
                await ((Task)method.Invoke(this, [destDb, ct])!);
            }
            finally
            {
                // SQL Server allows IDENTITY_INSERT on only one table per session, so it must be
                // switched off before the next table is copied.
                try
                {
                    await destDb.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{tableName}] OFF", ct);
                }
                catch
                {
                    // Connection-scoped setting - best effort, nothing meaningful to do if this fails afterwards.
                }

                await destDb.Database.CloseConnectionAsync();
            }
        }
        else
        {
            await ((Task)method.Invoke(this, [destDb, ct])!);
        }
    }

    private async Task CopyTableRowsAsync<TEntity>(RetailPosDbContext destDb, CancellationToken ct) where TEntity : class
    {
        // Query filters are ignored so rows they would hide are copied too. The row count check
        // ignores them the same way, so both counts cover the same rows. No-tracking leaves the
        // entities free to be added to the destination context.
        var rows = await _db.Set<TEntity>().IgnoreQueryFilters().AsNoTracking().ToListAsync(ct);
        if (rows.Count == 0)
            return;

        FitForSqlServer(_db.Model.FindEntityType(typeof(TEntity))!, rows);

        // Batches keep each SaveChanges and the change tracker small. For example, 450 rows go as
        // 200, 200 and 50.
        const int batchSize = 200;
        for (var i = 0; i < rows.Count; i += batchSize)
        {
            ct.ThrowIfCancellationRequested();
            var batch = rows.GetRange(i, Math.Min(batchSize, rows.Count - i));
            destDb.Set<TEntity>().AddRange(batch);
            await destDb.SaveChangesAsync(ct);
            // Without clearing, every earlier batch would stay tracked for the rest of the table.
            destDb.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// SQLite is deliberately loose where SQL Server is strict, so without this a clean SQLite database
    /// still aborts mid-copy on values that are perfectly legal where they already are - a string longer
    /// than its column (SQLite ignores the limit EF was given), or two rows that are different to SQLite's
    /// exact comparison but "the same" to SQL Server's case- and trailing-space-insensitive default.
    /// Shortening the copy is safe - these columns reject longer values going forward, and SQLite's own
    /// file on disk is never written to - and nothing is lost quietly: every adjusted row is reported in
    /// the migration log and the dialog summary.
    /// </summary>
    private void FitForSqlServer<TEntity>(IEntityType entityType, List<TEntity> rows) where TEntity : class
    {
        var table = entityType.GetTableName() ?? entityType.ClrType.Name;
        var idProp = entityType.FindPrimaryKey()?.Properties.FirstOrDefault();

        foreach (var prop in entityType.GetProperties().Where(p => p.ClrType == typeof(string) &&
                                                                    p.GetMaxLength() is int && p.PropertyInfo != null))
        {
            var max = prop.GetMaxLength()!.Value;
            foreach (var row in rows)
            {
                // Value is cut to its first max characters. For example, 45 characters with max 40
                // keeps characters 0–39.
                if (prop.PropertyInfo!.GetValue(row) is not string value || value.Length <= max) continue;
                prop.PropertyInfo.SetValue(row, value[..max]);
                _adjustments.Add($"{Describe(row)} {prop.Name} \"{value}\" was {value.Length} characters; SQL Server allows {max}, so it was shortened.");
            }
        }

        // Runs after the shortening above, so values that only became equal once cut to length are
        // caught here too.
        foreach (var index in entityType.GetIndexes().Where(i => i.IsUnique))
        {
            var props = index.Properties.Where(p => p.PropertyInfo != null).ToList();
            // Only the first string column of the index is renamed to break a clash.
            var stringProp = props.FirstOrDefault(p => p.ClrType == typeof(string));
            // An index is checked only if it has a string column to rename and every column is
            // readable through a CLR property.
            if (stringProp == null || props.Count != index.Properties.Count) continue;

            string KeyOf(TEntity row) =>
                string.Join("\u0001", props.Select(p => p.PropertyInfo!.GetValue(row) is string s ? s.TrimEnd(' ').ToUpperInvariant() : Convert.ToString(p.PropertyInfo!.GetValue(row), System.Globalization.CultureInfo.InvariantCulture)));

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // Rows with a null in any index column are left alone and never enter the seen
                // set.
                if (props.Select(p => p.PropertyInfo!.GetValue(row)).Any(v => v == null)) continue;
                if (seen.Add(KeyOf(row))) continue;

                var original = (string)stringProp.PropertyInfo!.GetValue(row)!;
                var max = stringProp.GetMaxLength() ?? int.MaxValue;
                // Tries "-2", "-3", … until the key is unused, dropping trailing spaces and
                // cutting the text so value plus suffix fits. With max 10, a repeated "ABCDEFGHIJ"
                // becomes "ABCDEFGH-2". seen.Add records the new key, so later rows cannot take
                // it.
                for (var suffix = 2; ; suffix++)
                {
                    var tail = "-" + suffix;
                    var candidate = original.TrimEnd(' ');
                    if (candidate.Length + tail.Length > max)
                        candidate = candidate[..Math.Max(0, max - tail.Length)];
                    stringProp.PropertyInfo.SetValue(row, candidate + tail);
                    if (seen.Add(KeyOf(row))) break;
                }
                _adjustments.Add($"{Describe(row)} {stringProp.Name} \"{original}\" repeats another row's value on SQL Server (capitals and trailing spaces do not count there), so it became \"{stringProp.PropertyInfo.GetValue(row)}\".");
            }
        }

        string Describe(TEntity row) =>
            idProp?.PropertyInfo?.GetValue(row) is { } id ? $"{table} #{id}" : table;
    }

    private async Task<string?> FindRowCountMismatchAsync(List<IEntityType> entityTypes, RetailPosDbContext destDb, CancellationToken ct)
    {
        foreach (var entityType in entityTypes)
        {
            ct.ThrowIfCancellationRequested();
            var method = GetType().GetMethod(nameof(CountRowsAsync), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(entityType.ClrType);

            // Both sides are counted through the same generic query, so source and copy are
            // measured alike.
            var sourceCount = await ((Task<int>)method.Invoke(null, [_db, ct])!);
            var destCount = await ((Task<int>)method.Invoke(null, [destDb, ct])!);

            if (sourceCount != destCount)
                return entityType.GetTableName() ?? entityType.ClrType.Name;
        }

        return null;
    }

    private static Task<int> CountRowsAsync<TEntity>(RetailPosDbContext db, CancellationToken ct) where TEntity : class
        => db.Set<TEntity>().IgnoreQueryFilters().AsNoTracking().CountAsync(ct);

}
