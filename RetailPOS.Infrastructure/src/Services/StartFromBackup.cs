using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Starts the app from a saved backup by copying it into a new, empty
/// database. Refuses any target that already holds a shop's data.</summary>
public static class StartFromBackup
{
    /// <summary>The error reported when the chosen database already holds a shop's data.</summary>
    public const string TargetHoldsDataError =
        "The chosen database already holds a shop's data (sales, purchases or sign-ins). "
        + "Starting from a backup only fills a new, empty database - choose a new file name or database name.";

    /// <summary>True when the file can be opened and starts with the SQLite header.</summary>
    public static bool IsSqliteFile(string path)
    {
        try
        {
            var header = new byte[15];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.Read(header, 0, header.Length) == header.Length
                && System.Text.Encoding.ASCII.GetString(header) == "SQLite format 3";
        }
        catch { return false; }
    }

    // A shop's data means at least one sale, purchase or user sign-in. The three
    // checks run one after another and stop at the first that finds a row.
    public static async Task<bool> HoldsShopDataAsync(RetailPosDbContext db, CancellationToken ct = default)
    {
        var anyRow = await ReadSafelyAsync(() => db.SalesInvoices.AnyAsync(ct));
        if (!anyRow) anyRow = await ReadSafelyAsync(() => db.PurchaseInvoices.AnyAsync(ct));
        if (!anyRow) anyRow = await ReadSafelyAsync(() => db.Users.AnyAsync(u => u.LastLoginAt != null, ct));
        return anyRow;
    }

    // A read that fails because the table is missing counts as NO; any other
    // failure (engine error, lock, timeout, permissions) counts as YES.
    internal static async Task<bool> ReadSafelyAsync(Func<Task<bool>> read)
    {
        try { return await read(); }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
            when (ex.SqliteErrorCode == 1 && ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        { return false; }
        catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 208) { return false; }
        catch { return true; }
    }

    // SQLite backups are inspected through an in-memory database; SQL Server
    // backups through the target connection.
    public static async Task<BackupInspectionDto> InspectAsync(
        DatabaseProvider provider, string targetConnectionString, string backupFile,
        CancellationToken ct = default)
    {
        BackupInspectionDto inspection;
        if (provider == DatabaseProvider.Sqlite)
        {
            await using var probe = NewContext(DatabaseProvider.Sqlite, "Data Source=:memory:");
            inspection = await new BackupService(probe).InspectBackupAsync(backupFile, ct);
        }
        else
        {
            await using var probe = NewContext(DatabaseProvider.SqlServer, targetConnectionString);
            inspection = await new BackupService(probe).InspectBackupAsync(backupFile, ct);
        }

        var errors = inspection.Errors.ToList();
        if (await TargetHoldsDataAsync(provider, targetConnectionString, ct)) errors.Add(TargetHoldsDataError);

        // Warnings about the backup's source database, open shifts and connected
        // computers don't apply when copying into a new database.
        var warnings = inspection.Warnings
            .Where(w => !w.StartsWith("This backup was taken from a database called", StringComparison.Ordinal)
                     && !w.Contains("shift(s) are open right now", StringComparison.Ordinal)
                     && !w.Contains("other computer(s) are connected", StringComparison.Ordinal))
            .ToList();
        return inspection with { IsRestorable = errors.Count == 0, Errors = errors, Warnings = warnings,
            CurrentContent = null };
    }

    /// <summary>Copies a backup into a new, empty database. The target is checked before
    /// and after seeding, and refused if it holds a shop's data.</summary>
    public static async Task<RestoreResultDto> RestoreIntoNewDatabaseAsync(
        DatabaseProvider provider, string targetConnectionString, string backupFile,
        string? safetyFolder = null, CancellationToken ct = default)
    {
        if (await TargetHoldsDataAsync(provider, targetConnectionString, ct))
            throw new InvalidOperationException(TargetHoldsDataError);

        await using var db = NewContext(provider, targetConnectionString);
        await DbSeeder.SeedAsync(db);
        if (await HoldsShopDataAsync(db, ct))
            throw new InvalidOperationException(TargetHoldsDataError);

        var backups = new BackupService(db);
        var result = await backups.RestoreAsync(backupFile, safetyFolder ?? backups.GetDefaultBackupFolder(), requestedByUserId: null, ct: ct);
        if (provider == DatabaseProvider.Sqlite) Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        return result;
    }

    /// <summary>True when the chosen database already exists and holds a shop's data.
    /// Never throws.</summary>
    public static async Task<bool> TargetHoldsDataAsync(
        DatabaseProvider provider, string targetConnectionString, CancellationToken ct = default)
    {
        if (provider == DatabaseProvider.Sqlite)
        {
            // A missing or empty file is not an existing database.
            var file = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(targetConnectionString).DataSource;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) || new FileInfo(file).Length == 0)
                return false;
        }

        // A database that isn't there yet or can't be reached holds
        // nothing to protect, so the answer is NO.
        try
        {
            await using var db = NewContext(provider, targetConnectionString);
            if (!await db.Database.CanConnectAsync(ct)) return false;
            return await HoldsShopDataAsync(db, ct);
        }
        catch { return false; }
    }

    private static RetailPosDbContext NewContext(DatabaseProvider provider, string connectionString)
    {
        if (provider == DatabaseProvider.Sqlite)
        {
            return new SqliteRetailPosDbContext(new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
                .UseSqlite(connectionString)
                .Options);
        }

        return new SqlServerRetailPosDbContext(new DbContextOptionsBuilder<SqlServerRetailPosDbContext>()
            .UseRetailPosSqlServer(connectionString)
            .Options);
    }
}
