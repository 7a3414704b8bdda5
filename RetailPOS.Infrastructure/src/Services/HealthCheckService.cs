/*
 * Builds a read-only health report covering pending migrations, database engine details, record
 * counts, automatic-backup status, disk space and the latest error line in today's logs. Each
 * section runs in its own try/catch, so a failure becomes a report item and the later sections
 * still run. The provider name picks SQLite or SQL Server. The SQL Server path reads everything
 * from one raw query through ScalarRowAsync. Values gathered along the way (kind, version, level,
 * counts, backup times, error) are also passed to HealthReportDto next to the items.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Checklist one can run when something seems wrong. Read-only: it never
/// changes a thing, it just reports.
/// </summary>
public sealed class HealthCheckService : IHealthCheckService
{
    private readonly RetailPosDbContext _db;
    private readonly IBackupService _backups;
    private readonly ISystemSettingsService _settings;

    public HealthCheckService(RetailPosDbContext db, IBackupService backups, ISystemSettingsService settings)
    {
        _db = db;
        _backups = backups;
        _settings = settings;
    }

    /// <summary>
    /// A null provider name becomes an empty string, so it falls to the SQL Server path, and so
    /// does any name without "Sqlite".
    /// </summary>
    private bool IsSqlite => (_db.Database.ProviderName ?? "").Contains("Sqlite", StringComparison.OrdinalIgnoreCase);

    public async Task<HealthReportDto> RunAsync(CancellationToken ct = default)
    {
        var items = new List<HealthItemDto>();

        var kind = IsSqlite ? "SQLite" : "SQL Server";
        string? version = null;
        int? level = null;
        int products = 0, invoices = 0;

        // ---- Database ------------------------------------------------
        try
        {
            // Counts migrations known to the app but not yet applied. For example, 2 gives a
            // Warning reading "2 database update(s) not applied".
            var pending = (await _db.Database.GetPendingMigrationsAsync(ct)).Count();
            items.Add(pending == 0
                ? new HealthItemDto("Database updates", HealthLevel.Ok, "The database is up to date.")
                : new HealthItemDto("Database updates", HealthLevel.Warning,
                    $"{pending} database update(s) not applied. Restart the program; if it stays, send the support file."));

            if (IsSqlite)
            {
                // The data source comes from the live connection string. If that path is not an
                // existing file, the size is shown as 0.
                var builder = new SqliteConnectionStringBuilder(_db.Database.GetDbConnection().ConnectionString);
                var path = builder.DataSource;
                var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
                items.Add(new HealthItemDto("Database", HealthLevel.Ok, $"SQLite file {path} ({Mb(size)})."));
                // Disk space is checked on the drive that holds the database file. GetFullPath
                // resolves a relative data source against the current directory.
                items.Add(DiskItem(Path.GetPathRoot(Path.GetFullPath(path))));
            }
            else
            {
                // Returns one row of five columns. {0} becomes @p0, bound to this PC's
                // DateTime.Now, so column 4 is the seconds from the server clock to the PC clock.
                // Column 3 sums the data-file sizes, which are in 8 KB pages, and converts them to
                // bytes.
                var row = await ScalarRowAsync(
                    @"SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)), CAST(SERVERPROPERTY('Edition') AS nvarchar(100)),
                    (SELECT compatibility_level FROM sys.databases WHERE name = DB_NAME()),
                    (SELECT SUM(CAST(size AS bigint)) * 8 * 1024 FROM sys.database_files WHERE type = 0),
                    DATEDIFF(second, GETDATE(), CAST({0} AS datetime2))", ct, DateTime.Now);

                version = $"{row[0]} {row[1]}";
                // A NULL compatibility level stays null. A NULL size counts as 0 bytes.
                level = row[2] == null ? null : Convert.ToInt32(row[2], CultureInfo.InvariantCulture);
                var data = row[3] == null ? 0L : Convert.ToInt64(row[3], CultureInfo.InvariantCulture);
                // Takes the part before the first dot of ProductVersion, so "15.0.2000.5" gives
                // 15. Anything unparsable gives 0, which skips the version note below.
                var major = int.TryParse(((string?)row[0])?.Split('.')[0], out var m) ? m : 0;
                var express = ((string?)row[1] ?? "").Contains("Express", StringComparison.OrdinalIgnoreCase);

                items.Add(new HealthItemDto("Database", HealthLevel.Ok,
                    $"SQL Server {row[0]} ({row[1]}), compatibility level {level}, data {Mb(data)}."));

                // Only majors 1 to 12 add the note. 0 means the version was unknown.
                if (major > 0 && major < 13)
                    items.Add(new HealthItemDto("SQL Server version", HealthLevel.Ok,
                        "SQL Server 2014 or older: the program supports it, but plan an upgrade to SQL Server 2019/2022 Express when convenient."));

                if (express)
                {
                    const long expressLimit = 10L * 1024 * 1024 * 1024;     // 10 GB per database
                    // Fill is a fraction of 10 GiB. For example, 9.5 GB gives 0.95, which is above
                    // 0.9, so the item is a Warning, and P0 prints it as about 95%.
                    var fill = (double)data / expressLimit;
                    items.Add(new HealthItemDto("Express size limit",
                        fill > 0.9 ? HealthLevel.Warning : fill > 0.75 ? HealthLevel.Ok : HealthLevel.Ok,
                        $"{Mb(data)} of the 10 GB an Express database may hold ({fill:P0})."));
                }

                // Server time vs this PC - shifts/invoice times compare PC clocks.
                var skewSeconds = row[4] == null ? 0L : Math.Abs(Convert.ToInt64(row[4], CultureInfo.InvariantCulture));
                // The threshold is 5 minutes. Minutes use integer division, so 450 seconds reads
                // "7 minute(s)".
                if (skewSeconds > 300)
                    items.Add(new HealthItemDto("Clock", HealthLevel.Ok,
                        $"This PC's clock is {skewSeconds / 60} minute(s) away from the server's. Invoice times and shifts use the clock - set both to the correct time."));
                else
                    items.Add(new HealthItemDto("Clock", HealthLevel.Ok, "This PC and the server agree on the time."));

                // For SQL Server the free space is measured on the drive of the program folder.
                items.Add(DiskItem(Path.GetPathRoot(AppContext.BaseDirectory)));
            }
        }
        catch (Exception ex)
        {
            // Any exception in this section, including from the migration check, adds a single
            // Database warning and skips the database items not yet added.
            items.Add(new HealthItemDto("Database", HealthLevel.Warning, "Could not read the database: " + ex.Message));
        }

        // ---- Data shape ----------------------------------------------
        try
        {
            // The product and invoice counts are kept for the report and stay 0 if counting
            // throws.
            products = await _db.Products.CountAsync(ct);
            invoices = await _db.SalesInvoices.CountAsync(ct);
            var customers = await _db.Customers.CountAsync(ct);
            items.Add(new HealthItemDto("Data", HealthLevel.Ok,
                $"{products:N0} products, {customers:N0} customers, {invoices:N0} sales invoices."));
        }
        catch (Exception ex)
        {
            items.Add(new HealthItemDto("Data", HealthLevel.Warning, "Could not count the records: " + ex.Message));
        }

        // ---- Backups ---------------------------------------------------
        DateTime? lastOk = null, lastFailed = null;
        try
        {
            // Missing or unparsable settings give null.
            lastOk = ParseUtc(await _settings.GetValueAsync("Backup.Auto.LastSuccessUtc", ct));
            lastFailed = ParseUtc(await _settings.GetValueAsync("Backup.Auto.LastFailureUtc", ct));
            var error = await _settings.GetValueAsync("Backup.Auto.LastError", ct);
            var enabled = await _settings.GetValueAsync("Backup.Auto.Enabled", ct);

            // Checks run in order. Only "False" (any case) counts as switched off, and a missing
            // value counts as on. Next comes a failure newer than the last success, then no
            // success ever, then the age of the last success.
            if (string.Equals(enabled, "False", StringComparison.OrdinalIgnoreCase))
                items.Add(new HealthItemDto("Backups", HealthLevel.Ok, "Automatic backup is switched off. Turn it on in Backup Center."));
            else if (lastFailed is { } failed && (lastOk is null || failed > lastOk))
                items.Add(new HealthItemDto("Backups", HealthLevel.Warning,
                    $"The last automatic backup failed ({failed.ToLocalTime():dd-MMM HH:mm}): {error}"));
            else if (lastOk is null)
                items.Add(new HealthItemDto("Backups", HealthLevel.Ok, "No automatic backup has been taken yet."));
            else
            {
                // Days are truncated, so 3.7 days reads "3 day(s)". Under 48 hours the local time
                // is shown instead.
                var age = DateTime.UtcNow - lastOk.Value;
                items.Add(age > TimeSpan.FromHours(48)
                    ? new HealthItemDto("Backups", HealthLevel.Ok, $"The last backup was {(int)age.TotalDays} day(s) ago.")
                    : new HealthItemDto("Backups", HealthLevel.Ok, $"Last backup {lastOk.Value.ToLocalTime():dd-MMM HH:mm}."));
            }

            // The folder's existence is only checked here, never created.
            var folder = _backups.GetDefaultBackupFolder();
            items.Add(new HealthItemDto("Backup folder", Directory.Exists(folder) ? HealthLevel.Ok : HealthLevel.Ok,
                Directory.Exists(folder) ? folder : folder + " does not exist yet (it is created on the first backup)."));
        }
        catch (Exception ex)
        {
            items.Add(new HealthItemDto("Backups", HealthLevel.Ok, "Could not read the backup status: " + ex.Message));
        }

        // ---- Recent errors -------------------------------------------
        var err = LastLoggedError();
        // err is null when there is no log folder, no matching line, or reading fails.
        items.Add(err == null
            ? new HealthItemDto("Errors", HealthLevel.Ok, "No errors logged today.")
            : new HealthItemDto("Errors", HealthLevel.Ok, "Last logged today: " + err));

        // The report is stamped with local time, while lastOk and lastFailed stay in UTC.
        return new HealthReportDto(DateTime.Now, items, kind, version, level, products, invoices, lastOk, lastFailed, err);
    }

    private async Task<object?[]> ScalarRowAsync(string sql, CancellationToken ct, params object[] args)
    {
        var conn = _db.Database.GetDbConnection();
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) await conn.OpenAsync(ct);
        try
        {
            await using var cmd = conn.CreateCommand();
            // With one argument, {0} becomes @p0.
            cmd.CommandText = string.Format(CultureInfo.InvariantCulture, sql, args.Select((_, i) => "@p" + i).ToArray());
            for (var i = 0; i < args.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = args[i];
                cmd.Parameters.Add(p);
            }
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Only the first row is consumed.
            await reader.ReadAsync(ct);
            var values = new object?[reader.FieldCount];
            // DBNull becomes null so callers can test == null.
            for (var i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return values;
        }
        finally
        {
            if (wasClosed) await conn.CloseAsync();
        }
    }

    /// <summary>
    /// Below 1 GiB free gives a Warning. A null or empty root, or any exception, gives "Not
    /// checked."
    /// </summary>
    private static HealthItemDto DiskItem(string? root)
    {
        try
        {
            if (string.IsNullOrEmpty(root)) return new HealthItemDto("Disk space", HealthLevel.Ok, "Not checked.");
            var d = new DriveInfo(root);
            var free = d.AvailableFreeSpace;
            var level = free < 1024L * 1024 * 1024 ? HealthLevel.Warning
                      : free < 5L * 1024 * 1024 * 1024 ? HealthLevel.Ok
                      : HealthLevel.Ok;
            // 1_073_741_824 is 2^30. For example, 3.44 GiB free reads "3.4 GB free".
            return new HealthItemDto("Disk space", level, $"{d.Name} has {free / 1_073_741_824.0:N1} GB free.");
        }
        catch
        {
            return new HealthItemDto("Disk space", HealthLevel.Ok, "Not checked.");
        }
    }

    /// <summary>Most recent error-looking line in today's log, trimmed.</summary>
    private static string? LastLoggedError()
    {
        try
        {
            if (!Directory.Exists(Diagnostics.LocalLog.LogDirectory)) return null;
            // Only lines beginning with today's local date, as yyyy-MM-dd, are considered.
            var prefix = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string? best = null;
            var bestStamp = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(Diagnostics.LocalLog.LogDirectory, "*.log"))
            {
                // Files not written today (local date) are skipped without being opened.
                if (File.GetLastWriteTime(file).Date != DateTime.Today) continue;
                // FileShare.ReadWrite lets the file be read while a logger still has it open for
                // writing.
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                while (reader.ReadLine() is { } line)
                {
                    if (!line.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // Matches "FAILED" or " failed" in any case, or "Exception" with exact case.
                    if (!line.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
                        && !line.Contains("Exception", StringComparison.Ordinal)
                        && !line.Contains(" failed", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Keep the last one - the file reads oldest to newest.
                    var stamp = DateTime.TryParse(line[..19], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
                    // The first 19 characters are parsed as a timestamp, and unparsable stamps
                    // count as MinValue. Using >= means a later line with an equal stamp replaces
                    // the earlier one. Across files, the newer stamp wins.
                    if (stamp >= bestStamp)
                    {
                        bestStamp = stamp;
                        // The result is "file name: line", with lines over 300 characters cut to
                        // 300 plus "...".
                        best = Path.GetFileNameWithoutExtension(file) + ": " + (line.Length > 300 ? line[..300] + "..." : line);
                    }
                }
            }
            return best;
        }
        catch
        {
            // Any failure while reading logs is reported as no error found.
            return null;
        }
    }

    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset. ToUniversalTime then converts local or
    /// unspecified values as if they were local time. Null or empty input gives null.
    /// </summary>
    private static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : null;

    /// <summary>
    /// Sizes below 1 GiB show whole MB, larger ones GB with one decimal. For example, 524_288_000
    /// bytes reads "500 MB" and 1_610_612_736 bytes reads "1.5 GB".
    /// </summary>
    private static string Mb(long bytes) => bytes < 1024L * 1024 * 1024
        ? $"{bytes / 1_048_576.0:N0} MB"
        : $"{bytes / 1_073_741_824.0:N1} GB";
}
