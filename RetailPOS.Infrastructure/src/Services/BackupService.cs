using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Takes, describes and restores database backups for both supported engines.
///
/// A backup is a single self-contained file. Being self-contained is the whole
/// point of the feature - a lost till disk must not take the only copy of the
/// data with it - so on SQL Server the backup is written with
/// <c>BACKUP DATABASE ... TO DISK</c>, under the SQL Server service account, and
/// the path means something to that service, not to this machine. That is why
/// <see cref="GetDefaultBackupFolder"/> asks the instance where its own default
/// backup folder is instead of defaulting to the client machine's Documents.
/// </summary>
public class BackupService : IBackupService
{
    private const string SafetyBackupPrefix = "PreRestore";
    public const string PreMigrateBackupPrefix = "PreMigrate";
    public const string AutomaticBackupPrefix = "Auto";

    private readonly RetailPosDbContext _db;
    private readonly string _logDirectory;

    public BackupService(RetailPosDbContext db, string? logDirectory = null)
    {
        _db = db;
        _logDirectory = logDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS");
    }

    private bool IsSqlite => _db.Database.IsSqlite();

    // ------------------------------------------------------------------ folders

    public string GetDefaultBackupFolder()
    {
        // Per-user application data folder. SQLite is the database on this very machine,
        // so anything else would be wrong. SQL Server uses its own instance-level default below.
        var localFallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ArabianPOS", "Backups");

        if (IsSqlite)
            return localFallback;

        // The closest machine-appropriate location on SQL Server: the instance's configured
        // default backup folder, which is a folder on the server the client PC may not even see.
        try
        {
            using var conn = OpenMasterConnection();
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(260))";
            var result = cmd.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(result) ? localFallback : result;
        }
        catch
        {
            return localFallback;
        }
    }

    // ------------------------------------------------------------------ backup

    public Task<BackupResultDto> BackupNowAsync(string backupFolder, CancellationToken ct = default)
        => BackupCoreAsync(backupFolder, filePrefix: null, ct);

    public Task<BackupResultDto> BackupBeforeMigrationAsync(string backupFolder, CancellationToken ct = default)
        => BackupCoreAsync(backupFolder, PreMigrateBackupPrefix, ct);

    public async Task<BackupResultDto> BackupAutomaticAsync(string backupFolder, int keep, CancellationToken ct = default)
    {
        var result = await BackupCoreAsync(backupFolder, AutomaticBackupPrefix, ct);
        // Rotation runs only after the new backup has been written and verified; if the backup
        // throws, nothing old is deleted.
        RotateAutomaticBackups(backupFolder, keep, result.FilePath);
        return result;
    }

    /// <summary>
    /// Keeps only the newest <paramref name="keep"/> automatic backups, deleting the rest.
    /// Older backups are picked by creation time, newest first. <paramref name="justCreated"/>
    /// is never deleted.
    /// </summary>
    private static void RotateAutomaticBackups(string folder, int keep, string justCreated)
    {
        try
        {
            // A keep of zero or less turns rotation off entirely rather than deleting every older
            // automatic backup.
            if (keep < 1 || !Directory.Exists(folder)) return;

            // The prefix pattern limits rotation to files this service named as automatic; manual,
            // PreMigrate and PreRestore backups in the same folder are never touched here.
            var stale = new DirectoryInfo(folder).GetFiles($"{AutomaticBackupPrefix}_*.bak")
                .Where(f => !string.Equals(f.FullName, justCreated, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.CreationTimeUtc)
                // keep-1 because backup #1 has just been taken and is already safe;
                // it is the OLD ones that needed freeing up.
                .Skip(keep - 1)
                .ToList();

            foreach (var file in stale)
            {
                try { file.Delete(); } catch { /* in use or already gone - rotation is best-effort */ }
            }
        }
        catch
        {
            // Cleaning up old backups must never be the reason a new backup reports failure.
        }
    }

    private async Task<BackupResultDto> BackupCoreAsync(string backupFolder, string? filePrefix, CancellationToken ct)
    {
        if (IsSqlite) Directory.CreateDirectory(backupFolder);

        if (IsSqlite)
            return await BackupSqliteAsync(backupFolder, filePrefix, ct);

        // On SQL Server the backup names the database this context is connected to, which is also
        // the one a later restore replaces.
        var source = _db.Database.GetDbConnection().Database;
        var fullPath = UniqueBackupPath(backupFolder, filePrefix, source);

        // Both escapes double the closing quote character, so a database name or path containing
        // ']' or an apostrophe cannot end the bracket or string early.
        var escapedSource = EscapeIdentifier(source);
        var escapedTarget = EscapeLiteral(fullPath);

        // WITH INIT overwrites a same-named file - the name is unique, so this only
        // ever starts the file afresh.
        var sql = $"BACKUP DATABASE [{escapedSource}] TO DISK = N'{escapedTarget}' " +
                  $"WITH INIT, CHECKSUM, STATS = 10;";

        // This backup runs on the application's own connection; only the verification below uses a
        // separate connection to master.
        await _db.Database.ExecuteSqlRawAsync(sql, ct);

        // A backup that fails verification throws, so callers never receive a result for a file
        // that cannot be read back.
        await VerifySqlServerBackupAsync(fullPath, ct);

        var info = new FileInfo(fullPath);
        // The SQL Server file lives on the server, so when this machine cannot see the path the
        // reported size is 0 even though the backup succeeded.
        return new BackupResultDto(fullPath, DateTime.Now, info.Exists ? info.Length : 0);
    }

    /// <summary>
    /// Reads the freshly written backup back before anyone is allowed to rely on it.
    /// The whole point of a backup is discovering you needed it - so a file the engine
    /// itself cannot read is flagged now, not later.
    /// </summary>
    private async Task VerifySqlServerBackupAsync(string fullPath, CancellationToken ct)
    {
        try
        {
            await using var verify = OpenMasterConnection();
            await verify.OpenAsync(ct);
            await ExecuteAsync(verify, $"RESTORE VERIFYONLY FROM DISK = N'{EscapeLiteral(fullPath)}' WITH CHECKSUM;", ct);
        }
        catch (SqlException ex)
        {
            throw new InvalidOperationException(
                "The backup was written but failed its verification, so it cannot be relied on: " + ex.Message, ex);
        }
    }

    private async Task<BackupResultDto> BackupSqliteAsync(string backupFolder, string? filePrefix, CancellationToken ct)
    {
        // The native online-backup API copies pages under the live connection - it takes a
        // consistent snapshot without pausing anyone, so the till keeps working.
        var sourceConnection = (SqliteConnection)_db.Database.GetDbConnection();
        var sourceName = Path.GetFileNameWithoutExtension(
            new SqliteConnectionStringBuilder(sourceConnection.ConnectionString).DataSource);

        var fullPath = UniqueBackupPath(backupFolder, filePrefix, sourceName);

        // The source connection is opened only when EF had it closed, and is then returned to that
        // same state so EF's own connection handling is not disturbed.
        var wasClosed = sourceConnection.State != System.Data.ConnectionState.Open;
        if (wasClosed) await sourceConnection.OpenAsync(ct);
        try
        {
            var destinationBuilder = new SqliteConnectionStringBuilder
            {
                // Pooling would leave the destination file open (and locked) after the using
                // block, and the integrity check just below would then lock out any retry.
                DataSource = fullPath,
                Pooling = false
            };
            await using var destinationConnection = new SqliteConnection(destinationBuilder.ConnectionString);
            await destinationConnection.OpenAsync(ct);

            // BackupDatabase is synchronous and blocks until the copy completes.
            sourceConnection.BackupDatabase(destinationConnection);
        }
        finally
        {
            if (wasClosed) await sourceConnection.CloseAsync();
        }

        // Verification runs after the destination connection is disposed, so the read-only check
        // opens a file that nothing else holds.
        VerifySqliteBackup(fullPath);

        var info = new FileInfo(fullPath);
        return new BackupResultDto(fullPath, DateTime.Now, info.Exists ? info.Length : 0);
    }

    /// <summary>
    /// Reads the freshly written file back and runs SQLite's own integrity check on it.
    /// A backup is worthless until it has been proven readable.
    /// </summary>
    private static void VerifySqliteBackup(string fullPath)
    {
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var conn = new SqliteConnection(builder.ConnectionString);
            conn.Open();

            // quick_check(1) stops after the first problem and returns the single string "ok" when
            // none is found.
            var result = Scalar(conn, "PRAGMA quick_check(1)") as string;
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The backup file failed its integrity check, so it cannot be relied on.");
        }
        catch (SqliteException ex)
        {
            throw new InvalidOperationException("The backup was written but could not be read back: " + ex.Message, ex);
        }
    }

    private static string UniqueBackupPath(string folder, string? filePrefix, string databaseName)
    {
        // The timestamp goes down to milliseconds: two automatic backups within the same
        // second (a crash loop, a second till starting up) must never be handed the same
        // name, because the first of the two would be silently destroyed.
        var stamp = (filePrefix is null ? null : filePrefix + "_") +
            databaseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

        var path = Path.Combine(folder, stamp + ".bak");
        var suffix = 2;
        // The suffix loop covers a clash the millisecond stamp cannot, such as a clock moved back;
        // the first retry is "_2", then "_3".
        while (File.Exists(path))
            path = Path.Combine(folder, $"{stamp}_{suffix++}.bak");

        return path;
    }

    // ------------------------------------------------------------------ list / inspect

    public Task<IReadOnlyList<BackupFileDto>> ListBackupsAsync(string backupFolder, CancellationToken ct = default)
    {
        if (!Directory.Exists(backupFolder))
            return Task.FromResult<IReadOnlyList<BackupFileDto>>(Array.Empty<BackupFileDto>());

        // Newest first, by creation time.
        var files = new DirectoryInfo(backupFolder)
            .GetFiles("*.bak")
            .OrderByDescending(f => f.CreationTime)
            .Select(f => new BackupFileDto(f.Name, f.FullName, f.CreationTime, f.Length))
            .ToList();

        return Task.FromResult<IReadOnlyList<BackupFileDto>>(files);
    }

    public async Task<BackupInspectionDto> InspectBackupAsync(string filePath, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var engine = IsSqlite ? "SQLite" : "SQL Server";

        DateTime? createdAt = null;
        long size = 0;
        string? sourceDb = null;
        BackupContentSummaryDto? content = null;

        if (string.IsNullOrWhiteSpace(filePath))
        {
            errors.Add("No backup file selected.");
        }
        else if (IsSqlite)
        {
            if (!File.Exists(filePath))
            {
                errors.Add("File not found: " + filePath);
            }
            else
            {
                var info = new FileInfo(filePath);
                size = info.Length;
                createdAt = info.LastWriteTime;
                sourceDb = Path.GetFileNameWithoutExtension(filePath);
                content = InspectSqliteFile(filePath, errors, warnings);
            }
        }
        else
        {
            (createdAt, size, sourceDb) = await InspectSqlServerFileAsync(filePath, errors, warnings, ct);
        }

        var current = await ReadCurrentContentAsync(ct);

        AddComparisonWarnings(content, current, createdAt, warnings);

        return new BackupInspectionDto(
            FilePath: filePath ?? string.Empty,
            IsRestorable: errors.Count == 0,
            Engine: engine,
            CreatedAt: createdAt,
            FileSizeBytes: size,
            SourceDatabaseName: sourceDb,
            Errors: errors,
            Warnings: warnings,
            BackupContent: content,
            CurrentContent: current);
    }

    /// <summary>
    /// Turns a backup's and the current data's contents into the warnings the restore
    /// confirm prompt relies on. Kept apart from the file reading so the decision logic
    /// can be exercised against fixed inputs rather than only a live database.
    /// </summary>
    public static void AddComparisonWarnings(
        BackupContentSummaryDto? backup, BackupContentSummaryDto? current, DateTime? createdAt, List<string> warnings)
    {
        if (backup is not null && current is not null)
        {
            // The lost-sales warning appears only when both counts are known and the live count is
            // higher; an equal or lower live count says nothing.
            if (backup.SalesInvoices is { } backedUpSales && current.SalesInvoices is { } liveSales
                && liveSales > backedUpSales)
            {
                warnings.Add($"Restoring will DISCARD {liveSales - backedUpSales:N0} sale(s) recorded after this backup was taken " +
                    $"(backup has {backedUpSales:N0} invoices, the live data has {liveSales:N0}).");
            }

            if (backup.LastSaleAt is { } backedUpSaleAt && current.LastSaleAt is { } liveSaleAt
                && liveSaleAt > backedUpSaleAt.AddMinutes(1))
            {
                warnings.Add($"The newest sale in this backup is from {backedUpSaleAt:d MMM yyyy HH:mm}; " +
                    $"the live data has sales up to {liveSaleAt:d MMM yyyy HH:mm}.");
            }

            if (backup.OpenShifts is > 0)
            {
                warnings.Add($"This backup was taken while {backup.OpenShifts} shift(s) were open - they will show as open again after the restore.");
            }
        }

        // This warning does not need a backup summary, so it is also shown for SQL Server files,
        // which have no content preview.
        if (current?.OpenShifts is > 0)
        {
            warnings.Add($"{current.OpenShifts} shift(s) are open right now. Close them first if possible - an open shift is replaced by whatever the backup contains.");
        }

        // createdAt is compared against local time, because both SQLite file times and the header
        // finish date are local values.
        if (createdAt is { } age && DateTime.Now - age > TimeSpan.FromDays(30))
        {
            warnings.Add($"This backup is {(int)(DateTime.Now - age).TotalDays} days old.");
        }
    }

    private BackupContentSummaryDto? InspectSqliteFile(string filePath, List<string> errors, List<string> warnings)
    {
        // A real database file starts with this 16-byte magic. Checking it first keeps a
        // mistakenly-selected SQL Server .bak (which begins "TAPE") from reaching SQLite
        // and coming back as a confusing "file is not a database".
        byte[] magic = new byte[16];
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than 16 bytes cannot hold the SQLite header, so it is rejected before
            // any database open is attempted.
            if (fs.Read(magic, 0, magic.Length) < magic.Length)
            {
                errors.Add("This file is empty or too small to be a backup.");
                return null;
            }
        }
        catch (Exception ex)
        {
            errors.Add("Could not open the file: " + ex.Message);
            return null;
        }

        // Only the first 15 bytes are compared because the sixteenth header byte is a terminating
        // zero, not text.
        var header = Encoding.ASCII.GetString(magic, 0, 15);
        if (header != "SQLite format 3")
        {
            errors.Add(Encoding.ASCII.GetString(magic, 0, 4) == "TAPE"
                ? "This is a SQL Server backup, but this installation uses SQLite. It cannot be restored here."
                : "This is not a SQLite database file, so it is not a backup made by this installation.");
            return null;
        }

        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var conn = new SqliteConnection(builder.ConnectionString);
            conn.Open();

            // quick_check is cheaper than integrity_check and catches a file that was cut off
            // mid-copy or corrupted on the backup medium - which would otherwise only show up
            // AFTER the restore destroyed the database it was about to replace.
            var check = Scalar(conn, "PRAGMA quick_check(1)") as string;
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("The backup file is damaged (integrity check failed: " + check + ").");
                return null;
            }

            var applied = new List<string>();
            try
            {
                using var cmd = conn.CreateCommand();
                // A SQLite file without EF's history table is rejected, so a database that is not
                // this application's cannot be restored over it.
                cmd.CommandText = "SELECT MigrationId FROM \"__EFMigrationsHistory\"";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    applied.Add(reader.GetString(0));
            }
            catch (SqliteException)
            {
                errors.Add("This SQLite file is not a ArabianPOS database (no schema history found).");
                return null;
            }

            CheckSchemaCompatibility(applied, errors, warnings);

            // Each count is read separately and comes back null on failure, so a backup missing
            // one table still yields the other figures.
            return new BackupContentSummaryDto(
                SalesInvoices: ScalarInt(conn, "SELECT COUNT(*) FROM SalesInvoices WHERE IsDeleted = 0"),
                LastSaleAt: ScalarDate(conn, "SELECT MAX(InvoiceDate) FROM SalesInvoices WHERE IsDeleted = 0"),
                Products: ScalarInt(conn, "SELECT COUNT(*) FROM Products WHERE IsDeleted = 0"),
                Customers: ScalarInt(conn, "SELECT COUNT(*) FROM Customers WHERE IsDeleted = 0"),
                OpenShifts: ScalarInt(conn, $"SELECT COUNT(*) FROM ShiftSessions WHERE IsDeleted = 0 AND Status = {(int)ShiftStatus.Open}")
            );
        }
        catch (SqliteException ex)
        {
            errors.Add("Could not read the backup as a database: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Decides whether a backup's schema can be put back into this installation.
    ///
    /// EF Core can update an OLDER database to the current schema, but it has no migration for
    /// walking one BACK - a backup made by a newer release cannot be reopened by this one.
    /// </summary>
    private void CheckSchemaCompatibility(
        IReadOnlyCollection<string> appliedInBackup,
        List<string> errors,
        List<string> warnings)
    {
        // Comparison is case-insensitive on both sides, so migration IDs that differ only in case
        // count as the same update.
        var known = _db.Database.GetMigrations().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = appliedInBackup.Where(m => !known.Contains(m)).ToList();

        // A backup with migrations this build does not know is an error rather than a warning,
        // because EF has no way to take those updates back out.
        if (unknown.Count > 0)
        {
            errors.Add($"This backup was made by a NEWER version of ArabianPOS " +
                $"({unknown.Count} schema update(s) this version does not know, latest: {unknown.Max()}). " +
                "Update this program first, then restore.");
            return;
        }

        // Example: if this build knows 40 migrations and the backup has 37 of them, the warning
        // reports 3 updates still to apply.
        var behind = known.Count(m => !appliedInBackup.Contains(m, StringComparer.OrdinalIgnoreCase));
        if (behind > 0)
        {
            warnings.Add($"This backup is from an older version of ArabianPOS. " +
                $"{behind} database update(s) will be applied to it automatically the next time the program starts.");
        }
    }

    private static object? Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    private static int? ScalarInt(SqliteConnection conn, string sql)
    {
        // Convert.ToInt32 turns a DBNull result into 0, and a failing query, such as a missing
        // table, gives null instead.
        try { return Convert.ToInt32(Scalar(conn, sql)); }
        catch { return null; }
    }

    private static DateTime? ScalarDate(SqliteConnection conn, string sql)
    {
        // SQLite stores these dates as text, so any value that is not a parseable string is
        // reported as no date.
        try { return Scalar(conn, sql) is string s && DateTime.TryParse(s, out var d) ? d : (DateTime?)null; }
        catch { return null; }
    }

    private async Task<BackupContentSummaryDto> ReadCurrentContentAsync(CancellationToken ct)
    {
        // These live counts come through EF and may differ from the backup query's explicit
        // IsDeleted = 0 filter.
        var invoices = await TryReadAsync<int?>(async () => await _db.SalesInvoices.CountAsync(ct));
        var lastSale = await TryReadAsync<DateTime?>(() => _db.SalesInvoices.MaxAsync(i => (DateTime?)i.InvoiceDate, ct));
        var products = await TryReadAsync<int?>(async () => await _db.Products.CountAsync(ct));
        var customers = await TryReadAsync<int?>(async () => await _db.Customers.CountAsync(ct));
        var openShifts = await TryReadAsync<int?>(async () =>
            await _db.ShiftSessions.CountAsync(s => s.Status == ShiftStatus.Open, ct));

        return new BackupContentSummaryDto(invoices, lastSale, products, customers, openShifts);
    }

    private SqlConnection OpenMasterConnection()
    {
        // The copy keeps the application's server and credentials and changes only the catalog and
        // pooling.
        var csb = new SqlConnectionStringBuilder(_db.Database.GetConnectionString())
        {
            InitialCatalog = "master",
            // A pooled connection still carries the user's current database, and anything
            // holding even one other connection would make the restore hang until timeout.
            Pooling = false
        };
        return new SqlConnection(csb.ConnectionString);
    }

    private async Task<(DateTime? createdAt, long size, string? sourceDb)> InspectSqlServerFileAsync(
        string filePath, List<string> errors, List<string> warnings, CancellationToken ct)
    {
        try
        {
            await using var conn = OpenMasterConnection();
            await conn.OpenAsync(ct);

            var header = await ReadSqlHeaderAsync(conn, filePath, ct);

            // In RESTORE HEADERONLY, BackupType 1 is a full database backup; differential and log
            // backups cannot be restored on their own.
            if (header.BackupType != 1)
                errors.Add("This is not a full database backup, so it cannot be restored here.");

            // Never restore a backup from a NEWER server - SQL Server refuses that anyway, but
            // "RESTORE is terminating abnormally" is useless to the person standing at the till.
            var serverMajor = Convert.ToInt32(await ScalarAsync(conn,
                "SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int)", ct));
            if (header.SoftwareMajor > serverMajor)
                errors.Add("This backup was taken on a newer SQL Server version than the one running now, so it cannot be restored on this server.");

            // VERIFYONLY is skipped once a header error is found, since the file is already
            // unrestorable and a full read could take minutes.
            if (errors.Count == 0)
            {
                // VERIFYONLY reads the whole backup set, not just its header.
                try
                {
                    // FILE = Position verifies the same backup set that the restore will later
                    // use.
                    await ExecuteAsync(conn,
                        $"RESTORE VERIFYONLY FROM DISK = N'{EscapeLiteral(filePath)}' WITH FILE = {header.Position};", ct);
                }
                catch (SqlException ex)
                {
                    errors.Add("SQL Server reports the backup file is damaged or unreadable: " + ex.Message);
                }
            }

            // The backup carries its own database NAME, and the restore overwrites whatever is
            // currently in use. A backup of a different database there is legitimate, but it
            // must never be a surprise - so it is said out loud in the confirm prompt.
            var liveName = _db.Database.GetDbConnection().Database;
            if (!string.Equals(header.DatabaseName, liveName, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"This backup was taken from a database called '{header.DatabaseName}'. " +
                    $"Restoring will replace the current database '{liveName}' with it.");
            }

            // This installation's own machine is excluded: this app's connections count too,
            // and warning about your own machine would be noise that trains people to ignore
            // every line in that box - including the one about an open shift.
            var otherMachines = await CountOtherMachinesConnectedAsync(conn, liveName, ct);
            if (otherMachines > 0)
            {
                warnings.Add($"{otherMachines} other computer(s) are connected to this database right now (other tills?). " +
                    "Restoring DISCONNECTS them immediately and anything they are in the middle of is lost. " +
                    "Close the program on every other till first.");
            }

            warnings.Add("The contents of a SQL Server backup cannot be previewed before restoring, " +
                "so the sales/customer comparison is not available.");

            return (header.FinishDate, header.SizeBytes, header.DatabaseName);
        }
        catch (SqlException ex)
        {
            errors.Add("SQL Server could not read this file: " + ex.Message +
                " (The path is read by the SQL Server service itself, so it must be a path visible to the SQL Server machine, not just this PC.)");
            return (null, 0, null);
        }
    }

    /// <summary>
    /// The number of OTHER machines with sessions in this database right now. Sessions are
    /// counted by distinct host name, leaving out this session and this machine's own.
    /// </summary>
    private static async Task<int> CountOtherMachinesConnectedAsync(
        SqlConnection conn, string databaseName, CancellationToken ct)
    {
        try
        {
            await using var cmd = conn.CreateCommand();

            // HOST_NAME() is the name of the machine this connection comes from.
            cmd.CommandText =
                "SELECT COUNT(DISTINCT host_name) FROM sys.dm_exec_sessions " +
                "WHERE is_user_process = 1 AND database_id = DB_ID(@db) " +
                "AND session_id <> @@SPID AND host_name <> HOST_NAME();";
            cmd.Parameters.AddWithValue("@db", databaseName);

            var result = await cmd.ExecuteScalarAsync(ct);
            // The count is of distinct machines, so one till with several connections counts once.
            return Convert.ToInt32(result);
        }
        catch
        {
            // Best-effort: if the server cannot say, no warning is shown.
            return 0;
        }
    }

    private static async Task<SqlBackupHeader> ReadSqlHeaderAsync(SqlConnection conn, string filePath, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = SqlServerTimeout;
        cmd.CommandText = $"RESTORE HEADERONLY FROM DISK = N'{EscapeLiteral(filePath)}';";

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // A .bak can carry more than one backup set; the last one listed is the one used.
        SqlBackupHeader? last = null;
        while (await reader.ReadAsync(ct))
        {
            last = new SqlBackupHeader(
                Position: Convert.ToInt32(reader["Position"]),
                DatabaseName: Convert.ToString(reader["DatabaseName"]) ?? string.Empty,
                FinishDate: Convert.ToDateTime(reader["BackupFinishDate"]),
                SizeBytes: Convert.ToInt64(reader["BackupSize"]),
                BackupType: Convert.ToInt32(reader["BackupType"]),
                SoftwareMajor: Convert.ToInt32(reader["SoftwareVersionMajor"]));
        }

        // An empty header result throws, and callers treat it like any other unreadable file.
        return last ?? throw new InvalidOperationException("The file contains no backup set.");
    }

    // ------------------------------------------------------------------ restore

    public async Task<RestoreResultDto> RestoreAsync(
        string filePath, string safetyBackupFolder, int? requestedByUserId, CancellationToken ct = default)
    {
        // Re-inspect rather than trusting whatever the UI showed: the file could have been
        // replaced between the file dialog and the confirm box, and this is the check that
        // actually decides whether the replace may proceed.
        var inspection = await InspectBackupAsync(filePath, ct);
        if (!inspection.IsRestorable)
            throw new InvalidOperationException("This backup cannot be restored: " + string.Join(" ", inspection.Errors));

        // Always save what is about to be thrown away. This is the difference between
        // "restore" and "data destruction with extra steps".
        var safety = await BackupCoreAsync(safetyBackupFolder, SafetyBackupPrefix, ct);

        // The safety copy must never be the very file that is about to be restored.
        if (string.Equals(Path.GetFullPath(safety.FilePath), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The safety backup would overwrite the file being restored, so nothing was changed.");

        // A safety backup that failed (full disk...) hands back a 0-byte file. Restoring on top of
        // that would destroy the only other copy of the database for nothing.
        if (safety.FileSizeBytes <= 0 && IsSqlite)
            throw new InvalidOperationException("Could not create the safety backup of the current data, so nothing was changed.");

        try
        {
            await RestoreEngineAsync(filePath, ct);
        }
        catch (Exception ex)
        {
            // Rollback restores the safety copy through the same engine path, and the original
            // error is kept as the inner exception.
            var rolledBack = await TryRollbackAsync(safety.FilePath, CancellationToken.None);
            throw new InvalidOperationException(
                "Restore failed: " + ex.Message + " " + RollbackNote(rolledBack, safety.FilePath), ex);
        }

        // The restored file must open with THIS version's schema. This is what stops a backup
        // made by a NEWER release from being left in place to brick the install - the failure
        // is taken back like any other restore error.
        var verifyProblem = await VerifyRestoredAsync(ct);
        if (verifyProblem is not null)
        {
            var rolledBack = await TryRollbackAsync(safety.FilePath, CancellationToken.None);
            throw new InvalidOperationException(
                "The restored database could not be used (" + verifyProblem + "). " + RollbackNote(rolledBack, safety.FilePath));
        }

        // The restore is recorded only after verification passes; rolled-back attempts are not
        // logged here.
        await RecordRestoreAsync(filePath, safety.FilePath, requestedByUserId, ct);

        return new RestoreResultDto(
            SafetyBackupPath: safety.FilePath,
            CompletedAt: DateTime.Now,
            Message: "Restore complete. Your previous data was saved to " + safety.FilePath +
                     " in case you need to go back.",
            RestartRequired: true);
    }

    private static string RollbackNote(bool rolledBack, string safetyPath) => rolledBack
        ? "Your previous data was put back automatically - nothing was lost."
        : "Automatic rollback also failed. Restore this safety copy manually: " + safetyPath;

    private Task RestoreEngineAsync(string filePath, CancellationToken ct)
        => IsSqlite ? RestoreSqliteAsync(filePath, ct) : RestoreSqlServerAsync(filePath, ct);

    private async Task<bool> TryRollbackAsync(string safetyBackupPath, CancellationToken ct)
    {
        try
        {
            await RestoreEngineAsync(safetyBackupPath, ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the freshly restored database on THIS installation's own connection and checks
    /// that its schema history holds nothing this version does not know.
    /// </summary>
    private async Task<string?> VerifyRestoredAsync(CancellationToken ct)
    {
        try
        {
            // Make sure the next query happens against the restored content, not a cached read.
            await _db.Database.CloseConnectionAsync();

            // Unlike MigrateAsync, this reads the schema WITHOUT changing it.
            var after = (await _db.Database.GetAppliedMigrationsAsync(ct)).ToList();

            var known = _db.Database.GetMigrations().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unknown = after.Where(m => !known.Contains(m)).ToList();
            return unknown.Count > 0
                ? $"it was made by a newer version of ArabianPOS (unknown update {unknown.Max()})"
                : null;
        }
        catch (Exception ex)
        {
            return "the database could not be opened after the restore: " + ex.Message;
        }
    }

    private async Task RestoreSqliteAsync(string filePath, CancellationToken ct)
    {
        var destination = (SqliteConnection)_db.Database.GetDbConnection();
        var wasClosed = destination.State != System.Data.ConnectionState.Open;
        if (wasClosed) await destination.OpenAsync(ct);
        try
        {
            var sourceBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = filePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            await using var source = new SqliteConnection(sourceBuilder.ConnectionString);
            await source.OpenAsync(ct);

            // Pages are copied INTO the live, open connection - the file handle is never
            // swapped, so EF does not have to be rebuilt.
            source.BackupDatabase(destination);
        }
        finally
        {
            if (wasClosed) await destination.CloseAsync();
        }

        // Clear the pools so no leftover state survives the swap.
        SqliteConnection.ClearAllPools();
    }

    private async Task RestoreSqlServerAsync(string filePath, CancellationToken ct)
    {
        var databaseName = _db.Database.GetDbConnection().Database;
        var escapedName = EscapeIdentifier(databaseName);

        await using var conn = OpenMasterConnection();
        await conn.OpenAsync(ct);

        var header = await ReadSqlHeaderAsync(conn, filePath, ct);

        // A backup carries its database's FILE PATHS as well as its name. Restoring one taken
        // on another machine (or of another database) without MOVE puts it back at a path this
        // server may not even have. MOVE redirects each file onto the current database's files.
        var backupFiles = await ReadBackupFilesAsync(conn, filePath, header.Position, ct);
        var currentFiles = await ReadCurrentFilesAsync(conn, databaseName, ct);

        // MOVE clauses are built before anything is changed, so a backup whose files cannot be
        // mapped fails without touching the live database.
        var moveClauses = BuildMoveClauses(backupFiles, currentFiles);

        // This app's own connection must not keep the database in use during the restore.
        await _db.Database.CloseConnectionAsync();

        try
        {
            // Single-user first so no till still holding the database makes the restore hang
            // forever. ROLLBACK IMMEDIATE cuts any open work off rather than waiting it out.
            try
            {
                await ExecuteAsync(conn,
                    $"ALTER DATABASE [{escapedName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", ct);
            }
            catch (SqlException)
            {
                // Ignored: the restore below fails anyway if something else is still attached.
            }

            await ExecuteAsync(conn,
                $"RESTORE DATABASE [{escapedName}] FROM DISK = N'{EscapeLiteral(filePath)}' " +
                $"WITH FILE = {header.Position}, REPLACE, {moveClauses}, STATS = 10;", ct);
        }
        finally
        {
            // Always hand the database back in multi-user, or this install is left locked
            // against every other user until someone notices the till apps have all stopped.
            try
            {
                // CancellationToken.None is used so a cancelled restore still returns the database
                // to multi-user.
                await ExecuteAsync(conn, $"ALTER DATABASE [{escapedName}] SET MULTI_USER;", CancellationToken.None);
            }
            catch (SqlException)
            {
                // Best-effort; the outcome of the restore itself is what is reported.
            }

            // Pools are cleared because pooled sessions were cut off by single-user mode and would
            // fail when reused.
            SqlConnection.ClearAllPools();
        }
    }

    /// <summary>The files inside a .bak and the logical name each one had when it was written.</summary>
    private static async Task<IReadOnlyList<(string LogicalName, string Type)>> ReadBackupFilesAsync(
        SqlConnection conn, string filePath, int position, CancellationToken ct)
    {
        var files = new List<(string, string)>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"RESTORE FILELISTONLY FROM DISK = N'{EscapeLiteral(filePath)}' WITH FILE = {position};";

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            files.Add((Convert.ToString(reader["LogicalName"]) ?? "", Convert.ToString(reader["Type"]) ?? "D"));

        return files;
    }

    /// <summary>The logical names, paths and kinds of the files the current database is made of.</summary>
    private static async Task<IReadOnlyList<(string LogicalName, string PhysicalName, string Type)>> ReadCurrentFilesAsync(
        SqlConnection conn, string databaseName, CancellationToken ct)
    {
        var files = new List<(string, string, string)>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT name, physical_name, type_desc FROM sys.master_files WHERE database_id = DB_ID(@db) ORDER BY file_id;";
        cmd.Parameters.AddWithValue("@db", databaseName);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var kind = Convert.ToString(reader["type_desc"]);
            files.Add((
                Convert.ToString(reader["name"]) ?? "",
                Convert.ToString(reader["physical_name"]) ?? "",
                kind == "LOG" ? "L" : "D"));
        }

        return files;
    }

    /// <summary>
    /// Builds the <c>MOVE ... TO ...</c> clauses that redirect every file in the backup onto
    /// this installation. Data files go to a current data file, log files to a current log
    /// file, and each current file is used only once.
    /// </summary>
    public static string BuildMoveClauses(
        IReadOnlyList<(string LogicalName, string Type)> backupFiles,
        IReadOnlyList<(string LogicalName, string PhysicalName, string Type)> currentFiles)
    {
        // Targets are tracked by physical path, so two backup files never get the same destination
        // file.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = new List<string>();

        foreach (var (logical, type) in backupFiles)
        {
            if (type is not ("D" or "L"))
            {
                // Full-text catalogs and filestream containers are not supported restore targets
                // here - the behaviour must be stated, not left to surface as a SQL Server error.
                throw new InvalidOperationException(
                    $"The backup contains a file of an unsupported kind ('{logical}', type {type}).");
            }

            // A current file with the same logical name is preferred; otherwise the first unused
            // file of the same kind is taken.
            var target = currentFiles
                .Where(c => !used.Contains(c.PhysicalName) && c.Type == type)
                .OrderByDescending(c => string.Equals(c.LogicalName, logical, StringComparison.OrdinalIgnoreCase))
                .Select(c => ((string LogicalName, string PhysicalName, string Type)?)c)
                .FirstOrDefault();

            // A backup with more data or log files than the current database has fails here,
            // before any restore statement is sent.
            if (target is null)
                throw new InvalidOperationException(
                    $"The backup file '{logical}' has no matching file in the current database to restore over.");

            used.Add(target.Value.PhysicalName);
            parts.Add($"MOVE N'{EscapeLiteral(logical)}' TO N'{EscapeLiteral(target.Value.PhysicalName)}'");
        }

        return string.Join(", ", parts);
    }

    private async Task RecordRestoreAsync(string sourceFile, string safetyFile, int? userId, CancellationToken ct)
    {
        var when = DateTime.Now;

        // The backup has already replaced the database at this point, so the trail is
        // best-effort: a failure here must not report the restore itself as failed.
        try
        {
            Directory.CreateDirectory(_logDirectory);
            var logFile = Path.Combine(_logDirectory, "restore-log.txt");
            File.AppendAllText(
                logFile,
                $"{when:yyyy-MM-dd HH:mm:ss} | user {userId?.ToString() ?? "?"} | restored '{sourceFile}' | previous data saved to '{safetyFile}'" +
                Environment.NewLine);
        }
        catch
        {
            // Best-effort only.
        }

        try
        {
            _db.AuditLogEntries.Add(new AuditLogEntry
            {
                UserId = userId is > 0 ? userId : null,
                Module = "BackupRestore",
                Action = AuditAction.Import,
                RecordType = "Database",
                RecordId = 0,
                NewValuesJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    RestoredFrom = sourceFile,
                    PreviousDataSavedTo = safetyFile
                }),
                Timestamp = when
            });
            // SaveChangesAsync writes into the database that was just restored, so this audit row
            // lives in the restored data.
            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // The database that just came back does not always have the audit table's expected
            // shape (restoring an old backup). Losing one audit row is acceptable; failing the
            // restore at this point is not - the backup is already in place.
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Runs <paramref name="read"/> and returns <c>default</c> if it fails, so one failing
    /// count in <see cref="ReadCurrentContentAsync"/> does not stop the others.
    /// </summary>
    internal static async Task<T> TryReadAsync<T>(Func<Task<T>> read)
    {
        try { return await read(); }
        catch { return default!; }
    }

    /// <summary>
    /// The bracket escape is valid only for text that is then wrapped in [ ], as every caller does.
    /// </summary>
    private static string EscapeIdentifier(string name) => name.Replace("]", "]]");
    private static string EscapeLiteral(string value) => value.Replace("'", "''");

    private static async Task ExecuteAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = SqlServerTimeout;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Applied to the header read and the restore/verify statements, which can take minutes
    /// on a big database. 0 means no limit for <c>SqlCommand.CommandTimeout</c>.
    /// </summary>
    private const int SqlServerTimeout = 0;

    private static async Task<object?> ScalarAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteScalarAsync(ct);
    }

    private sealed record SqlBackupHeader(
        int Position,
        string DatabaseName,
        DateTime FinishDate,
        long SizeBytes,
        int BackupType,
        int SoftwareMajor);
}
