/*
 * Prepares the point-of-sale database at startup: it brings the schema up to date, then fills in
 * default reference data. SeedAsync first calls EnsureSchemaExistsAsync. That step may take a
 * safety backup, patch and stamp a legacy SQL Server database, run EF Core migrations and add
 * permission rows for newly added modules. SeedAsync then runs a series of seed methods, each
 * guarded by an emptiness check on its own table, so a table that already has rows keeps them
 * untouched. Some seeds depend on earlier ones: the owner user needs the Manager role, and the
 * numbering counters are computed from codes written by earlier seeds or the demo data. The two
 * static backup properties carry the outcome of the pre-migration backup out to callers.
 */
using BCrypt.Net;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// Holds no instance state. The only shared state is the pair of backup-result properties, which
/// are reset and overwritten on every backup attempt.
/// </summary>
public static class DbSeeder
{
    /// <summary>
    /// Must run before other code relies on seed rows. Most seed methods save their own changes.
    /// The final save flushes whatever the later calls left pending in the change tracker.
    /// </summary>
    public static async Task SeedAsync(RetailPosDbContext db)
    {
        // Bring the database schema up to date with the model before any seeding.
        await EnsureSchemaExistsAsync(db);

        // Roles are seeded only when the Roles table is completely empty. Roles missing from a
        // table that already has rows are not added here; new modules for existing roles are
        // handled by the permission backfills in EnsureSchemaExistsAsync.
        if (!await db.Roles.AnyAsync())
            await SeedRolesAndPermissionsAsync(db);

        // The owner user and the tax compliance module rows belong to a first install, so they are
        // created only while the Users table has no rows at all.
        if (!await db.Users.AnyAsync())
        {
            // Must follow the role seeding above, because the owner user is attached to the
            // Manager role, which it looks up by name.
            await SeedSuperAdminAsync(db);
            // Both compliance providers are created disabled.
            await SeedTaxComplianceModulesAsync(db);
        }

        // Each block runs independently so new seed data (units, tax rates, etc.)
        // is added to an existing database without wiping what's already there.

        if (!await db.Units.AnyAsync())
            await SeedBaseUnitsAsync(db);

        // The tax rates chosen depend on the brand flag that is active when this first runs; later
        // brand changes do not reseed them.
        if (!await db.TaxRates.AnyAsync())
            await SeedTaxRatesAsync(db);

        // Currencies are seeded only when the table is empty, so currencies the user has added are
        // never duplicated.
        if (!await db.Currencies.AnyAsync())
            await SeedCurrenciesAsync(db);

        if (!await db.Warehouses.AnyAsync())
            await SeedDefaultWarehouseAsync(db);

        // Only the first terminal is seeded, using the machine this code runs on.
        if (!await db.Terminals.AnyAsync())
            await SeedDefaultTerminalAsync(db);

        // The chart of accounts is written before the backfill and rename calls below, which run
        // against the same context.
        if (!await db.Accounts.AnyAsync())
            await SeedChartOfAccountsAsync(db);

        // The walk-in customer is written before the numbering sequences are seeded. On a fresh
        // database its CUS-0001 code therefore makes the Customer counter start at 2.
        if (!await db.Customers.AnyAsync())
            await SeedWalkInCustomerAsync(db);

        // Restaurant tables are seeded even for shops that never use table service; an empty table
        // is the only condition.
        if (!await db.RestaurantTables.AnyAsync())
            await SeedRestaurantTablesAsync(db);

        // Only SupplierGroups is checked, so payment terms are added together with the group and
        // never on their own.
        if (!await db.SupplierGroups.AnyAsync())
            await SeedSupplierDefaultsAsync(db);

        // Demo mode fills a database that has no categories yet with sample data.
        if (Domain.Branding.DemoMode.IsActive && !await db.Categories.AnyAsync())
            await DemoSampleData.SeedAsync(db, Domain.Branding.AppBrand.IsArabian);

        // Numbering sequences: all of them on a fresh database; a database seeded before
        // the Brand sequence existed gets only the rows it is missing.
        if (!await db.NumberingSequences.AnyAsync())
            await SeedNumberingDefaultsAsync(db);
        else if (!await db.NumberingSequences.AnyAsync(x => x.EntityType == "Brand"))
        {
            // Rerunning the whole method is harmless: its local Add skips every entity type that
            // already has a row, so only missing sequences such as Brand are inserted.
            await SeedNumberingDefaultsAsync(db);
        }

        // Runs after every seed step, so the rows seeded above are already saved when it queries
        // the database.
        await OpeningBalanceBackfill.RunOnceAsync(db);
        await db.RenameTaxAccountsForBrandAsync();

        // Writes anything the two calls above added to the change tracker without saving; when
        // nothing is pending it sends no commands.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Default supplier group and payment terms.
    /// </summary>
    private static async Task SeedSupplierDefaultsAsync(RetailPosDbContext db)
    {
        // The group and the three payment terms share one save, so they are inserted together.
        db.SupplierGroups.Add(new SupplierGroup
        {
            Name = "General Suppliers",
        });

        // Each term carries its number of days until payment is due.
        db.PaymentTerms.AddRange(
            new PaymentTerm { Name = "Cash on Delivery", Days = 0 },
            new PaymentTerm { Name = "Net 15", Days = 15 },
            new PaymentTerm { Name = "Net 30", Days = 30 });

        await db.SaveChangesAsync();
    }

    private static async Task SeedRestaurantTablesAsync(RetailPosDbContext db)
    {
        // Six tables in two sections, Main Hall and Terrace, with capacities from 2 to 6.
        var defaults = new[]
        {
            new RestaurantTable { Name = "T1", SectionName = "Main Hall", Capacity = 4 },
            new RestaurantTable { Name = "T2", SectionName = "Main Hall", Capacity = 4 },
            new RestaurantTable { Name = "T3", SectionName = "Main Hall", Capacity = 2 },
            new RestaurantTable { Name = "T4", SectionName = "Main Hall", Capacity = 6 },
            new RestaurantTable { Name = "T5", SectionName = "Terrace", Capacity = 4 },
            new RestaurantTable { Name = "T6", SectionName = "Terrace", Capacity = 4 },
        };
        // All six are inserted in a single save.
        db.RestaurantTables.AddRange(defaults);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Makes sure the database schema matches the entity model by applying any pending
    /// EF Core migrations. A database that already holds data gets a safety backup first.
    /// A legacy SQL Server database without migration history is patched up to the
    /// baseline and stamped with it, so only later migrations are applied to it.
    /// Afterwards, permission modules added since the database was seeded are granted.
    /// </summary>
    private static async Task EnsureSchemaExistsAsync(RetailPosDbContext db)
    {
        // Any row in the migration history means EF Core already manages this database.
        var alreadyOnMigrations = (await db.Database.GetAppliedMigrationsAsync()).Any();
        var holdsData = alreadyOnMigrations;
        // On SQLite the legacy probe is skipped. A SQLite database with no migration history is
        // therefore treated as holding nothing and gets no backup.
        if (!holdsData && !db.Database.IsSqlite())
            holdsData = await HasLegacySchemaAsync(db);
        // A backup is taken only when there is something to lose and something will change. A
        // database already at the latest migration, or one treated as empty, skips it.
        if (holdsData && (await db.Database.GetPendingMigrationsAsync()).Any())
            await BackUpBeforeMigrationAsync(db);

        // Only a legacy database that migrations know nothing about is patched and stamped.
        if (!alreadyOnMigrations && !db.Database.IsSqlite() && await HasLegacySchemaAsync(db))
        {
            // The column patches run before the stamp. By the time MigrateAsync treats the
            // baseline as applied, the legacy tables already match what that baseline expects.
            // HasLegacySchemaAsync is evaluated again in the condition above, after any backup.
            await ApplyAdditiveColumnPatchesAsync(db);
            // After stamping, MigrateAsync applies only the migrations whose ids follow the
            // baseline.
            await StampBaselineMigrationAppliedAsync(db);
        }

        // A failed migration is logged and rethrown with a clear message, the safety
        // backup path and the log folder instead of a bare EF exception.
        try
        {
            // Applies every pending migration in order. On an empty database this creates the
            // whole schema.
            await db.Database.MigrateAsync();
        }
        catch (Exception ex)
        {
            // The log is written before rethrowing, so the full details survive even if the caller
            // shows only the message.
            Diagnostics.LocalLog.Write("migration", "Database migration FAILED", ex);
            // The original exception is kept as the inner exception. The sentence naming the
            // backup file is added only when this run recorded a backup path.
            throw new DatabaseMigrationException(
                "The database could not be updated to this version of ArabianPOS: "
                + ex.Message +
                (LastMigrationBackupPath == null ? ""
                    : " A safety backup taken just before the update is at " + LastMigrationBackupPath + ".") +
                " Details were written to " + Diagnostics.LocalLog.LogDirectory + ".",
                ex);
        }

        // The backfills run after MigrateAsync because they query Roles and Permissions, which
        // must exist by then.
        await BackfillNewPermissionModulesForSuperAdminAsync(db);
        await RoleTreeBackfill.ApplyAsync(db);
        // Runs after RoleTreeBackfill and reads each role's ParentRoleId to find the roles above
        // Manager, so it sees whatever parent links are stored at that point.
        await BackfillNewPermissionModulesForManagerAsync(db);
    }

    /// <summary>
    /// Where the safety backup taken before the last migration was written, or null
    /// when none was taken.
    /// </summary>
    public static string? LastMigrationBackupPath { get; private set; }

    /// <summary>
    /// Set when no safety backup could be taken and the migration went ahead anyway.
    /// The same text is written to the local log.
    /// </summary>
    public static string? LastMigrationBackupWarning { get; private set; }

    /// <summary>
    /// Takes a safety backup before a migration, trying the automatic-backup folder and
    /// then the default backup folder; for SQLite the database file is copied as a last
    /// resort. A failed backup never blocks the migration, but it is logged and reported
    /// through <see cref="LastMigrationBackupWarning"/>.
    /// </summary>
    private static async Task BackUpBeforeMigrationAsync(RetailPosDbContext db)
    {
        // Cleared first, so a path or warning from an earlier call never appears as this run's
        // result.
        LastMigrationBackupPath = null;
        LastMigrationBackupWarning = null;

        var backups = new BackupService(db, null);
        // The automatic-backup folder is tried first. The default folder is added only when it
        // differs, compared case-insensitively, so the same folder is never tried twice.
        var folders = new List<string> { AutomaticBackupRunner.ResolveFolder(backups) };
        var defaultFolder = backups.GetDefaultBackupFolder();
        if (!folders.Contains(defaultFolder, StringComparer.OrdinalIgnoreCase))
            folders.Add(defaultFolder);

        // Holds the most recent failure. Its message ends up in the warning if every attempt
        // fails.
        Exception? lastError = null;
        foreach (var folder in folders)
        {
            try
            {
                // The first folder that succeeds wins, and later folders are not tried.
                var result = await backups.BackupBeforeMigrationAsync(folder);
                LastMigrationBackupPath = result.FilePath;
                Diagnostics.LocalLog.Write("migration", "Pre-migration backup OK: " + result.FilePath);
                return;
            }
            catch (Exception ex)
            {
                // A failure is recorded and logged, and the loop moves on to the next folder
                // instead of stopping the migration.
                lastError = ex;
                Diagnostics.LocalLog.Write("migration", "Pre-migration backup into '" + folder + "' failed", ex);
            }
        }

        // This fallback is for SQLite only: a plain copy of the database file. A SQL Server
        // database has no equivalent fallback here.
        if (db.Database.IsSqlite())
        {
            try
            {
                // The file path is the Data Source of the live connection string.
                var dataSource = new SqliteConnectionStringBuilder(db.Database.GetDbConnection().ConnectionString).DataSource;
                // If the Data Source is not an existing file, nothing is copied. Control falls
                // through to the warning, which keeps the error from the folder loop.
                if (File.Exists(dataSource))
                {
                    var backupFolder = backups.GetDefaultBackupFolder();
                    Directory.CreateDirectory(backupFolder);
                    // The name combines the database file name without its extension and a local
                    // timestamp down to milliseconds. For example, a database file shop.db becomes
                    // PreMigrate_shop_ followed by the timestamp and .bak.
                    var copyPath = Path.Combine(backupFolder,
                        $"PreMigrate_{Path.GetFileNameWithoutExtension(dataSource)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.bak");
                    // Overwrite is false, so an existing file of the same name makes the copy
                    // throw; the catch below records that as the last error.
                    File.Copy(dataSource, copyPath, false);
                    LastMigrationBackupPath = copyPath;
                    Diagnostics.LocalLog.Write("migration", "Pre-migration file copy OK: " + copyPath);
                    return;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                Diagnostics.LocalLog.Write("migration", "Pre-migration file copy failed", ex);
            }
        }

        // Reached only when no attempt succeeded. The message of the last failure is placed in
        // parentheses, and the migration then proceeds without a backup.
        LastMigrationBackupWarning = "No safety backup could be taken before the database update ("
            + lastError?.Message + "). The update went ahead so the shop can keep trading.";
        Diagnostics.LocalLog.Write("migration", LastMigrationBackupWarning);
    }

    // ── Legacy-database rescue ─────────────────────────────────────────────

    /// <summary>
    /// True when the Roles table already exists — i.e. the database belongs to an
    /// earlier release and was brought up to date by the pre-migration SQL
    /// scripts. Such a database has no migration history yet.
    /// </summary>
    private static async Task<bool> HasLegacySchemaAsync(RetailPosDbContext db)
    {
        // A database that cannot be reached counts as having no legacy schema.
        if (!await db.Database.CanConnectAsync())
            return false;

        try
        {
            // Reads at most one id; this fails when the Roles table does not exist. An empty Roles
            // table still returns true.
            _ = await db.Roles.AsNoTracking().Select(r => r.Id).FirstOrDefaultAsync();
            return true;
        }
        catch
        {
            // Any exception, not only a missing table, is treated as no legacy schema.
            return false;
        }
    }

    /// <summary>
    /// Adopts a legacy database into EF Core's migration history by recording the
    /// baseline migration as already applied, so subsequent EF Core startups
    /// apply only migrations added after that baseline. The baseline is the
    /// earliest migration in the current assembly.
    /// </summary>
    private static async Task StampBaselineMigrationAppliedAsync(RetailPosDbContext db)
    {
        // Both services come from the context's own EF Core service provider, so the create and
        // insert scripts match the active database provider.
        var historyRepository = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IHistoryRepository>();
        var migrationsAssembly = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsAssembly>();

        // EF Core migration ids begin with a timestamp, so ordinal sorting puts the earliest
        // migration first. First throws if the assembly contains no migrations.
        var baselineMigrationId = migrationsAssembly.Migrations.Keys.OrderBy(id => id, StringComparer.Ordinal).First();

        // The history table is created first because a legacy database has never had one.
        if (!await historyRepository.ExistsAsync())
            await db.Database.ExecuteSqlRawAsync(historyRepository.GetCreateScript());

        // The row records the EF Core version running now as its product version.
        var row = new Microsoft.EntityFrameworkCore.Migrations.HistoryRow(
            baselineMigrationId,
            Microsoft.EntityFrameworkCore.Infrastructure.ProductInfo.GetVersion());

        await db.Database.ExecuteSqlRawAsync(historyRepository.GetInsertScript(row));
    }

    /// <summary>
    /// Permission rows are only seeded on a fresh database, so a database seeded earlier
    /// lacks any module added since. The Manager role (when no Super Admin role exists)
    /// is granted every missing module the owner gets, with full access; each role above
    /// it in the hierarchy gets the same modules where it lacks them.
    /// </summary>
    private static async Task BackfillNewPermissionModulesForManagerAsync(RetailPosDbContext db)
    {
        // When a Super Admin role exists, BackfillNewPermissionModulesForSuperAdminAsync handles
        // new modules and this method does nothing.
        if (await db.Roles.AnyAsync(r => r.Name == "Super Admin"))
            return;

        // Only the system Manager role counts. A role named Manager without IsSystemRole is
        // ignored.
        var managerRole = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Manager" && r.IsSystemRole);
        if (managerRole == null)
            return;

        // IgnoreQueryFilters means permission rows hidden by a query filter still count as
        // granted, so they are not added a second time.
        var granted = (await db.Permissions.IgnoreQueryFilters()
            .Where(p => p.RoleId == managerRole.Id)
            .Select(p => p.Module)
            .ToListAsync()).ToHashSet();

        // Modules the owner is not meant to get are left out even when Manager lacks them. For
        // example, if the enum gains two modules and OwnerGets is true for only one, only that one
        // is added.
        var missing = Enum.GetValues<PermissionModule>()
            .Where(m => !granted.Contains(m) && OwnerPermissionDefaults.OwnerGets(m))
            .ToList();

        foreach (var module in missing)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = managerRole.Id, Module = module,
                CanView = true, CanAdd = true, CanEdit = true, CanDelete = true,
                CanApprove = true, CanPrint = true, CanExport = true, FullAccess = true
            });
        }

        // The roles above Manager are examined only when Manager actually received something new.
        if (missing.Count > 0)
        {
            var roles = await db.Roles.AsNoTracking()
                .Select(r => new { r.Id, r.ParentRoleId, r.Name, r.SortOrder })
                .ToListAsync();
            // The hierarchy is built from an untracked snapshot of every role. AncestorsOf
            // therefore walks the parent links as they are stored in the database.
            var hierarchy = new RoleHierarchy(roles.Select(r => new RoleNode(r.Id, r.ParentRoleId, r.Name, r.SortOrder)));

            foreach (var aboveId in hierarchy.AncestorsOf(managerRole.Id))
            {
                // Each ancestor is checked on its own; a module it already has a row for is left
                // exactly as it is.
                var had = (await db.Permissions.IgnoreQueryFilters()
                    .Where(p => p.RoleId == aboveId)
                    .Select(p => p.Module)
                    .ToListAsync()).ToHashSet();

                foreach (var module in missing.Where(m => !had.Contains(m)))
                {
                    db.Permissions.Add(new Permission
                    {
                        RoleId = aboveId, Module = module,
                        CanView = true, CanAdd = true, CanEdit = true, CanDelete = true,
                        CanApprove = true, CanPrint = true, CanExport = true, FullAccess = true
                    });
                }
            }
        }

        // One save covers the Manager rows and every ancestor's rows. When nothing was added, it
        // has nothing to write.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Grants a Super Admin role, where one exists, full access to every permission
    /// module it has no row for yet. Modules already present are never touched.
    /// </summary>
    private static async Task BackfillNewPermissionModulesForSuperAdminAsync(RetailPosDbContext db)
    {
        // Matched by name only, unlike the Manager lookup, which also requires IsSystemRole.
        var superAdminRole = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Super Admin");
        if (superAdminRole == null)
            return;

        var alreadyGranted = await db.Permissions
            .Where(p => p.RoleId == superAdminRole.Id)
            .Select(p => p.Module)
            .ToListAsync();
        var alreadyGrantedSet = alreadyGranted.ToHashSet();

        // Every enum value is considered, with no owner filter, so Super Admin ends up with a row
        // for every module.
        var missing = Enum.GetValues<PermissionModule>()
            .Where(m => !alreadyGrantedSet.Contains(m))
            .ToList();
        // Returns before saving when nothing is missing.
        if (missing.Count == 0)
            return;

        // New rows get full access, including the FullAccess flag, just like the rows given to
        // Manager.
        foreach (var module in missing)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = superAdminRole.Id, Module = module,
                CanView = true, CanAdd = true, CanEdit = true, CanDelete = true,
                CanApprove = true, CanPrint = true, CanExport = true, FullAccess = true
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Brings a legacy SQL Server database (created by the pre-migration SQL scripts) up to
    /// the state the baseline migration expects. Every statement is guarded or idempotent,
    /// so it does nothing where the column, table or index already exists.
    /// </summary>
    private static async Task ApplyAdditiveColumnPatchesAsync(RetailPosDbContext db)
    {
        // SlipDate is added as nullable first, because adding a NOT NULL column without a default
        // to a table with rows would fail.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('NozzleCreditSales', 'SlipDate') IS NULL " +
            "ALTER TABLE NozzleCreditSales ADD SlipDate datetime2 NULL;");
        // Existing rows take the date part of EntryTime, so the next statement finds no nulls.
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE NozzleCreditSales SET SlipDate = CAST(EntryTime AS date) WHERE SlipDate IS NULL;");
        // This statement has no guard and runs every time. It succeeds only because the update
        // above has left no row with a null SlipDate.
        await db.Database.ExecuteSqlRawAsync(
            "ALTER TABLE NozzleCreditSales ALTER COLUMN SlipDate datetime2 NOT NULL;");

        // Slip numbers stay nullable, so existing rows need no backfill.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('NozzleCreditSales', 'SlipNo') IS NULL " +
            "ALTER TABLE NozzleCreditSales ADD SlipNo nvarchar(50) NULL;");

        // Customer and supplier payments each gain SlipNo and Notes, both nullable and guarded by
        // COL_LENGTH.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('CustomerPayments', 'SlipNo') IS NULL " +
            "ALTER TABLE CustomerPayments ADD SlipNo nvarchar(50) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('CustomerPayments', 'Notes') IS NULL " +
            "ALTER TABLE CustomerPayments ADD Notes nvarchar(500) NULL;");

        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('SupplierPayments', 'SlipNo') IS NULL " +
            "ALTER TABLE SupplierPayments ADD SlipNo nvarchar(50) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('SupplierPayments', 'Notes') IS NULL " +
            "ALTER TABLE SupplierPayments ADD Notes nvarchar(500) NULL;");

        // NOT NULL with DEFAULT 0 lets the column be added to a table that already has rows;
        // existing rows get 0.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('NozzleCreditSales', 'IsEmergencyTransfer') IS NULL " +
            "ALTER TABLE NozzleCreditSales ADD IsEmergencyTransfer bit NOT NULL DEFAULT 0;");

        // Paid invoices that record no amount paid get AmountPaid = NetTotal.
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE SalesInvoices SET AmountPaid = NetTotal " +
            "WHERE Status = 2 AND PaymentMode <> 4 AND AmountPaid = 0 AND NetTotal > 0;");

        // Numbering sequences table.
        await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('NumberingSequences') IS NULL
BEGIN
    CREATE TABLE NumberingSequences (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        EntityType nvarchar(60) NOT NULL,
        IsEnabled bit NOT NULL DEFAULT 0,
        Prefix nvarchar(20) NULL,
        Suffix nvarchar(20) NULL,
        PaddingWidth int NOT NULL DEFAULT 4,
        ResetPeriod int NOT NULL DEFAULT 0,
        CurrentPeriodKey nvarchar(10) NULL,
        NextSequence int NOT NULL DEFAULT 1
    );
    CREATE UNIQUE INDEX IX_NumberingSequences_EntityType ON NumberingSequences (EntityType);
END");

        // Numbering is switched on for the core master-data types.
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE NumberingSequences SET IsEnabled = 1 " +
            "WHERE IsEnabled = 0 AND EntityType IN " +
            "('Tank', 'Pump', 'Nozzle', 'Product', 'Customer', 'Supplier', 'Category', 'Unit');");

        // Each counter moves past the codes already issued with its prefix; a counter
        // already ahead is never pulled back.
        await db.Database.ExecuteSqlRawAsync(@"
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Tanks WHERE Code LIKE 'TNK-%') c
WHERE ns.EntityType = 'Tank';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Pumps WHERE Code LIKE 'PMP-%') c
WHERE ns.EntityType = 'Pump';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(NozzleNumber, 5, 50) AS int)), 0) AS Cnt FROM Nozzles WHERE NozzleNumber LIKE 'NOZ-%') c
WHERE ns.EntityType = 'Nozzle';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Products WHERE Code LIKE 'PRD-%') c
WHERE ns.EntityType = 'Product';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Customers WHERE Code LIKE 'CUS-%') c
WHERE ns.EntityType = 'Customer';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Suppliers WHERE Code LIKE 'SUP-%') c
WHERE ns.EntityType = 'Supplier';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Categories WHERE Code LIKE 'CAT-%') c
WHERE ns.EntityType = 'Category';
UPDATE ns SET NextSequence = CASE WHEN c.Cnt + 1 > ns.NextSequence THEN c.Cnt + 1 ELSE ns.NextSequence END
FROM NumberingSequences ns CROSS APPLY (SELECT ISNULL(MAX(TRY_CAST(SUBSTRING(Code, 5, 50) AS int)), 0) AS Cnt FROM Units WHERE Code LIKE 'UOM-%') c
WHERE ns.EntityType = 'Unit';");

        // Unique receipt-number indexes; creation errors (e.g. existing duplicates) are swallowed.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomerPayments_ReceiptNo')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_CustomerPayments_ReceiptNo ON CustomerPayments (ReceiptNo);
    END TRY
    BEGIN CATCH
    END CATCH
END");
        // Same pattern as the customer receipt index: skipped when the index name already exists,
        // and a failed creation leaves the table without the index instead of raising an error.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupplierPayments_ReceiptNo')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_SupplierPayments_ReceiptNo ON SupplierPayments (ReceiptNo);
    END TRY
    BEGIN CATCH
    END CATCH
END");

        // User lockout tracking and terminal machine ids.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Users', 'FailedLoginAttempts') IS NULL " +
            "ALTER TABLE Users ADD FailedLoginAttempts int NOT NULL DEFAULT 0;");
        // Nullable, so existing users start with no lockout end.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Users', 'LockoutEndUtc') IS NULL " +
            "ALTER TABLE Users ADD LockoutEndUtc datetime2 NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Terminals', 'MachineGuid') IS NULL " +
            "ALTER TABLE Terminals ADD MachineGuid nvarchar(64) NULL;");
        // Filtered on non-null values, so any number of terminals without a machine id can coexist
        // while each non-null id stays unique.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Terminals_MachineGuid')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_Terminals_MachineGuid ON Terminals (MachineGuid) WHERE MachineGuid IS NOT NULL;
    END TRY
    BEGIN CATCH
    END CATCH
END");

        // Tank shapes and dip chart.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'ShapeType') IS NULL ALTER TABLE Tanks ADD ShapeType int NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'EndCapType') IS NULL ALTER TABLE Tanks ADD EndCapType int NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'DiameterMm') IS NULL ALTER TABLE Tanks ADD DiameterMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'LengthMm') IS NULL ALTER TABLE Tanks ADD LengthMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'WidthMm') IS NULL ALTER TABLE Tanks ADD WidthMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'HeightMm') IS NULL ALTER TABLE Tanks ADD HeightMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('TankDipReadings', 'DipReadingMm') IS NULL ALTER TABLE TankDipReadings ADD DipReadingMm decimal(18,4) NULL;");
        // The unique index on tank and dip depth allows at most one volume per depth for each
        // tank. Each row must reference an existing tank.
        await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('TankDipChartEntries') IS NULL
BEGIN
    CREATE TABLE TankDipChartEntries (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        TankId int NOT NULL,
        DipMm decimal(18,4) NOT NULL,
        VolumeLiters decimal(18,4) NOT NULL,
        CONSTRAINT FK_TankDipChartEntries_Tanks FOREIGN KEY (TankId) REFERENCES Tanks(Id)
    );
    CREATE UNIQUE INDEX IX_TankDipChartEntries_TankId_DipMm ON TankDipChartEntries (TankId, DipMm);
END");

        // Terminal ids on ledger tables, purchase payment mode, tank clearance.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('CustomerPayments', 'TerminalId') IS NULL ALTER TABLE CustomerPayments ADD TerminalId int NULL;");
        // TerminalId is added as nullable to every ledger table, so existing rows keep no
        // terminal.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('SupplierPayments', 'TerminalId') IS NULL ALTER TABLE SupplierPayments ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('PurchaseInvoices', 'TerminalId') IS NULL ALTER TABLE PurchaseInvoices ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Expenses', 'TerminalId') IS NULL ALTER TABLE Expenses ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('SalaryPayments', 'TerminalId') IS NULL ALTER TABLE SalaryPayments ADD TerminalId int NULL;");
        // Existing purchase invoices get payment mode 0 from the column default.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('PurchaseInvoices', 'PaymentMode') IS NULL ALTER TABLE PurchaseInvoices ADD PaymentMode int NOT NULL DEFAULT 0;");
        // Existing tanks get a clearance of 0.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Tanks', 'ClearanceMm') IS NULL ALTER TABLE Tanks ADD ClearanceMm decimal(18,4) NOT NULL DEFAULT 0;");

        // ZATCA integration tables.
        await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('ZatcaSettings') IS NULL
BEGIN
    CREATE TABLE ZatcaSettings (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        IsEnabled bit NOT NULL DEFAULT 0,
        Environment nvarchar(20) NOT NULL DEFAULT 'sandbox',
        Vat nvarchar(20) NOT NULL DEFAULT '',
        Crn nvarchar(20) NOT NULL DEFAULT '',
        CompanyName nvarchar(200) NOT NULL DEFAULT '',
        SellerNameEn nvarchar(200) NOT NULL DEFAULT '',
        SellerNameAr nvarchar(200) NOT NULL DEFAULT '',
        CommonName nvarchar(100) NOT NULL DEFAULT '',
        OrganizationName nvarchar(200) NOT NULL DEFAULT '',
        BranchName nvarchar(100) NOT NULL DEFAULT 'Main Branch',
        BranchIndustry nvarchar(100) NOT NULL DEFAULT '',
        Street nvarchar(200) NOT NULL DEFAULT '',
        BuildingNumber nvarchar(10) NOT NULL DEFAULT '',
        CitySubdivisionName nvarchar(100) NOT NULL DEFAULT '',
        CityName nvarchar(100) NOT NULL DEFAULT '',
        PostalZone nvarchar(10) NOT NULL DEFAULT '',
        PlotIdentification nvarchar(20) NOT NULL DEFAULT '',
        DeviceSerialNumber nvarchar(100) NOT NULL DEFAULT '',
        InvoiceTypeMask nvarchar(4) NOT NULL DEFAULT '1100'
    );
END

IF OBJECT_ID('ZatcaChainStates') IS NULL
BEGIN
    CREATE TABLE ZatcaChainStates (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        VatNumber nvarchar(20) NOT NULL,
        Environment nvarchar(20) NOT NULL,
        CurrentIcv int NOT NULL DEFAULT 1,
        PreviousInvoiceHash nvarchar(100) NOT NULL DEFAULT 'MA==',
        LastInvoiceUuid nvarchar(50) NOT NULL DEFAULT '',
        LastInvoiceNumber nvarchar(50) NOT NULL DEFAULT '',
        LastSubmissionDateUtc datetime2 NULL
    );
    CREATE UNIQUE INDEX IX_ZatcaChainStates_Vat_Env ON ZatcaChainStates (VatNumber, Environment);
END

IF OBJECT_ID('ZatcaInvoiceSubmissions') IS NULL
BEGIN
    CREATE TABLE ZatcaInvoiceSubmissions (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        SalesInvoiceId int NOT NULL,
        Status int NOT NULL DEFAULT 0,
        DocumentType nvarchar(20) NOT NULL DEFAULT 'simplified',
        ZatcaInvoiceUuid nvarchar(50) NULL,
        ZatcaInvoiceHash nvarchar(200) NULL,
        QrBase64 nvarchar(max) NULL,
        SubmittedAt datetime2 NULL,
        ErrorMessage nvarchar(1000) NULL,
        RetryCount int NOT NULL DEFAULT 0
    );
    CREATE UNIQUE INDEX IX_ZatcaInvoiceSubmissions_SalesInvoiceId ON ZatcaInvoiceSubmissions (SalesInvoiceId);
END

IF OBJECT_ID('ZatcaCreditNoteSubmissions') IS NULL
BEGIN
    CREATE TABLE ZatcaCreditNoteSubmissions (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        SalesReturnId int NOT NULL,
        Status int NOT NULL DEFAULT 0,
        ZatcaInvoiceUuid nvarchar(50) NULL,
        ZatcaInvoiceHash nvarchar(200) NULL,
        QrBase64 nvarchar(max) NULL,
        SubmittedAt datetime2 NULL,
        ErrorMessage nvarchar(1000) NULL,
        RetryCount int NOT NULL DEFAULT 0
    );
    CREATE UNIQUE INDEX IX_ZatcaCreditNoteSubmissions_SalesReturnId ON ZatcaCreditNoteSubmissions (SalesReturnId);
END");

        // Buyer address fields on customers.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'VatNumber') IS NULL ALTER TABLE Customers ADD VatNumber nvarchar(20) NULL;");
        // The customer buyer-address columns are all nullable and guarded, so existing customers
        // simply get empty values.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'Crn') IS NULL ALTER TABLE Customers ADD Crn nvarchar(20) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'BuildingNumber') IS NULL ALTER TABLE Customers ADD BuildingNumber nvarchar(10) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'District') IS NULL ALTER TABLE Customers ADD District nvarchar(100) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'PostalCode') IS NULL ALTER TABLE Customers ADD PostalCode nvarchar(10) NULL;");
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('Customers', 'AdditionalNumber') IS NULL ALTER TABLE Customers ADD AdditionalNumber nvarchar(20) NULL;");

        // VAT category per tax rate.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('TaxRates', 'VatCategory') IS NULL ALTER TABLE TaxRates ADD VatCategory int NOT NULL DEFAULT 0;");

        // Prices-include-VAT flag on ZATCA settings.
        await db.Database.ExecuteSqlRawAsync(
            "IF COL_LENGTH('ZatcaSettings', 'PricesIncludeVat') IS NULL ALTER TABLE ZatcaSettings ADD PricesIncludeVat bit NOT NULL DEFAULT 0;");

        // Currency master.
        await db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('Currencies') IS NULL
BEGIN
    CREATE TABLE Currencies (
        Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        CreatedByUserId int NULL,
        ModifiedAt datetime2 NULL,
        ModifiedByUserId int NULL,
        IsDeleted bit NOT NULL DEFAULT 0,
        Code nvarchar(10) NOT NULL,
        Name nvarchar(100) NOT NULL,
        Symbol nvarchar(20) NOT NULL,
        DecimalPlaces int NOT NULL DEFAULT 2,
        IsActive bit NOT NULL DEFAULT 1
    );
    CREATE UNIQUE INDEX IX_Currencies_Code ON Currencies (Code);
END
");

        // Renames every system-named primary key to the PK_<table> convention EF Core
        // migrations use, skipping tables where that name is already taken, and renames
        // the ZATCA chain-state index to its EF Core name unless that already exists.
        await db.Database.ExecuteSqlRawAsync(@"
DECLARE @old sysname, @new sysname;
DECLARE pk_cursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT kc.name, N'PK_' + t.name
    FROM sys.key_constraints kc
    JOIN sys.tables t ON t.object_id = kc.parent_object_id
    WHERE kc.type = 'PK' AND kc.is_system_named = 1 AND t.name <> '__EFMigrationsHistory'
      AND OBJECT_ID(QUOTENAME(SCHEMA_NAME(t.schema_id)) + '.' + QUOTENAME(N'PK_' + t.name)) IS NULL;
OPEN pk_cursor;
FETCH NEXT FROM pk_cursor INTO @old, @new;
WHILE @@FETCH_STATUS = 0
BEGIN
    EXEC sp_rename @old, @new, 'OBJECT';
    FETCH NEXT FROM pk_cursor INTO @old, @new;
END
CLOSE pk_cursor;
DEALLOCATE pk_cursor;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ZatcaChainStates_Vat_Env' AND object_id = OBJECT_ID('ZatcaChainStates'))
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ZatcaChainStates_VatNumber_Environment' AND object_id = OBJECT_ID('ZatcaChainStates'))
    EXEC sp_rename 'ZatcaChainStates.IX_ZatcaChainStates_Vat_Env', 'IX_ZatcaChainStates_VatNumber_Environment', 'INDEX';
");
    }

    /// <summary>
    /// Returns the highest integer found after the prefix, or 0 when no code qualifies. A code is
    /// skipped when it is null, lacks the prefix (ordinal, case-sensitive) or has a suffix that
    /// int.TryParse rejects, including one too large for an int. Example with prefix PRD-:
    /// PRD-0002, PRD-0005, PRD-A1 and null give 5. A negative suffix never beats the starting 0.
    /// </summary>
    private static int MaxCodeNumber(IEnumerable<string?> codes, string prefix)
    {
        var max = 0;
        foreach (var code in codes)
        {
            if (code is not null && code.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(code.Substring(prefix.Length), out var n) && n > max)
            {
                max = n;
            }
        }
        return max;
    }

    /// <summary>
    /// Seeds the default numbering sequence of every module that has none yet. Each
    /// counter starts past the codes already issued with its prefix (for example by the
    /// demo seed), so the next generated number never collides with an existing one.
    /// </summary>
    private static async Task SeedNumberingDefaultsAsync(RetailPosDbContext db)
    {
        // One clock reading is shared by every sequence, so all monthly counters get the same
        // period key.
        var now = DateTime.UtcNow;
        // A two-digit year followed by a two-digit month, in UTC. Monthly document prefixes are
        // counted against this key.
        var monthKey = now.ToString("yyMM");

        // Local helper that adds one sequence unless its entity type already has a row, then saves
        // at once. Each new row is therefore in the database before the next Add checks.
        async Task Add(string entityType, bool isEnabled, string prefix,
            NumberingResetPeriod resetPeriod, int paddingWidth,
            Func<Task<int>>? countAlreadyIssuedAsync = null)
        {
            // This check makes the method safe to run again, which SeedAsync relies on when only
            // the Brand row is missing.
            if (await db.NumberingSequences.AnyAsync(x => x.EntityType == entityType))
                return;

            // The counter follows the highest number among the matching codes. With products coded
            // PRD-0002 and PRD-0005, the Product sequence starts at 6.
            var issued = countAlreadyIssuedAsync == null ? 0 : await countAlreadyIssuedAsync();

            // CurrentPeriodKey holds the month key for monthly sequences, the four-digit year for
            // yearly ones, and null for sequences that never reset.
            db.NumberingSequences.Add(new NumberingSequence
            {
                EntityType = entityType,
                IsEnabled = isEnabled,
                Prefix = prefix,
                PaddingWidth = paddingWidth,
                ResetPeriod = resetPeriod,
                CurrentPeriodKey = resetPeriod switch
                {
                    NumberingResetPeriod.Monthly => monthKey,
                    NumberingResetPeriod.Yearly => now.ToString("yyyy"),
                    _ => null,
                },
                NextSequence = issued + 1,
            });
            await db.SaveChangesAsync();
        }

        // Master-data counters start past the highest existing code number. Rows hidden by query
        // filters are counted too, so their numbers are not issued again.
        await Add("Tank", true, "TNK-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Tanks.IgnoreQueryFilters().Where(t => t.Code.StartsWith("TNK-")).Select(t => t.Code).ToListAsync(), "TNK-"));
        await Add("Pump", true, "PMP-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Pumps.IgnoreQueryFilters().Where(p => p.Code.StartsWith("PMP-")).Select(p => p.Code).ToListAsync(), "PMP-"));
        await Add("Nozzle", true, "NOZ-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Nozzles.IgnoreQueryFilters().Where(n => n.NozzleNumber.StartsWith("NOZ-")).Select(n => n.NozzleNumber).ToListAsync(), "NOZ-"));
        await Add("Product", true, "PRD-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Products.IgnoreQueryFilters().Where(p => p.Code.StartsWith("PRD-")).Select(p => p.Code).ToListAsync(), "PRD-"));
        await Add("Customer", true, "CUS-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Customers.IgnoreQueryFilters().Where(c => c.Code.StartsWith("CUS-")).Select(c => c.Code).ToListAsync(), "CUS-"));
        await Add("Supplier", true, "SUP-", NumberingResetPeriod.None, 4,
            async () => MaxCodeNumber(await db.Suppliers.IgnoreQueryFilters().Where(s => s.Code.StartsWith("SUP-")).Select(s => s.Code).ToListAsync(), "SUP-"));
        // Category and Unit codes use a padding width of 3 instead of 4.
        await Add("Category", true, "CAT-", NumberingResetPeriod.None, 3,
            async () => MaxCodeNumber(await db.Categories.IgnoreQueryFilters().Where(c => c.Code.StartsWith("CAT-")).Select(c => c.Code).ToListAsync(), "CAT-"));
        // Only UOM- codes are counted. Units coded with another prefix, such as the UNT- codes
        // from SeedBaseUnitsAsync, do not move this counter.
        await Add("Unit", true, "UOM-", NumberingResetPeriod.None, 3,
            async () => MaxCodeNumber(await db.Units.IgnoreQueryFilters().Where(u => u.Code.StartsWith("UOM-")).Select(u => u.Code).ToListAsync(), "UOM-"));
        // IgnoreQueryFilters, so brands hidden by a query filter are counted as well.
        await Add("Brand", true, "BR-", NumberingResetPeriod.None, 3,
            async () => MaxCodeNumber(await db.Brands.IgnoreQueryFilters().Where(b => b.Code.StartsWith("BR-")).Select(b => b.Code).ToListAsync(), "BR-"));

        // Monthly documents count rows instead of taking a maximum: the counter starts one past
        // the number of this month's documents with the prefix and key. For example, three
        // invoices starting INV-, then the key and a dash, give NextSequence 4.
        await Add("SalesInvoice", true, "INV-", NumberingResetPeriod.Monthly, 4,
            () => db.SalesInvoices.CountAsync(s => s.InvoiceNo.StartsWith($"INV-{monthKey}-")));
        await Add("PurchaseInvoice", true, "PI-", NumberingResetPeriod.Monthly, 4,
            () => db.PurchaseInvoices.CountAsync(p => p.InvoiceNo.StartsWith($"PI-{monthKey}-")));
        await Add("PurchaseOrder", true, "PO-", NumberingResetPeriod.Monthly, 4,
            () => db.PurchaseOrders.CountAsync(o => o.PoNo.StartsWith($"PO-{monthKey}-")));
        await Add("PurchaseReturn", true, "PRN-", NumberingResetPeriod.Monthly, 4,
            () => db.PurchaseReturns.CountAsync(r => r.ReturnNo.StartsWith($"PRN-{monthKey}-")));
        await Add("SalesReturn", true, "RTN-", NumberingResetPeriod.Monthly, 4,
            () => db.SalesReturns.CountAsync(r => r.ReturnNo.StartsWith($"RTN-{monthKey}-")));
        // Stock adjustments use a padding width of 5.
        await Add("StockAdjustment", true, "ADJ-", NumberingResetPeriod.Monthly, 5,
            () => db.StockAdjustments.CountAsync(a => a.AdjustmentNo.StartsWith($"ADJ-{monthKey}-")));
        await Add("StockCount", true, "SC-", NumberingResetPeriod.Monthly, 4,
            () => db.StockCounts.CountAsync(c => c.CountNo.StartsWith($"SC-{monthKey}-")));
        await Add("StockTransfer", true, "ST-", NumberingResetPeriod.Monthly, 4,
            () => db.StockTransfers.CountAsync(t => t.TransferNo.StartsWith($"ST-{monthKey}-")));
        await Add("ProductionOrder", true, "PROD-", NumberingResetPeriod.Monthly, 4,
            () => db.ProductionOrders.CountAsync(o => o.OrderNo.StartsWith($"PROD-{monthKey}-")));
        await Add("RestaurantOrder", true, "DIN-", NumberingResetPeriod.Monthly, 4,
            () => db.RestaurantOrders.CountAsync(o => o.OrderNo.StartsWith($"DIN-{monthKey}-")));
        // This counter never resets. It counts every manual journal entry, whatever its number,
        // and uses a padding width of 5.
        await Add("JournalVoucher", true, "JV-MAN-", NumberingResetPeriod.None, 5,
            () => db.JournalEntries.CountAsync(j => j.IsManual));
        // Customer receipts and supplier vouchers are counted through their ReceiptNo column with
        // their own prefixes.
        await Add("CustomerPaymentReceipt", true, "CRV-", NumberingResetPeriod.Monthly, 4,
            () => db.CustomerPayments.CountAsync(p => p.ReceiptNo.StartsWith($"CRV-{monthKey}-")));
        await Add("SupplierPaymentVoucher", true, "SPV-", NumberingResetPeriod.Monthly, 4,
            () => db.SupplierPayments.CountAsync(p => p.ReceiptNo.StartsWith($"SPV-{monthKey}-")));
    }

    private static async Task SeedWalkInCustomerAsync(RetailPosDbContext db)
    {
        // A cash-type customer with zero credit limit, opening balance and discount, and not tax
        // exempt.
        db.Customers.Add(new Customer
        {
            Code = "CUS-0001",
            Name = "Walk-in Customer",
            Type = CustomerAccountType.Cash,
            CreditLimit = 0,
            OpeningBalance = 0,
            DiscountPct = 0,
            TaxExempt = false,
            IsActive = true
        });
        await db.SaveChangesAsync();
    }

    private static async Task SeedRolesAndPermissionsAsync(RetailPosDbContext db)
    {
        // Both seeded roles are system roles, which BackfillNewPermissionModulesForManagerAsync
        // depends on when it finds Manager.
        var cashierRole = new Role { Name = "Cashier", Description = "Process sales and handle payments.", IsSystemRole = true, IsActive = true };
        // The owner gets the Manager role; no separate owner role is created.
        const string ownerRoleName = "Manager";
        var managerRole = new Role { Name = ownerRoleName, Description = "Runs the shop: every business screen, and from Administration and Settings only what the vendor has allowed.", IsSystemRole = true, IsActive = true };

        db.Roles.AddRange(cashierRole, managerRole);
        // Saved first, so both roles have database ids before the parent link and the permission
        // rows use them.
        await db.SaveChangesAsync();

        // Role hierarchy: Cashier sits under Manager.
        cashierRole.ParentRoleId = managerRole.Id;

        // Records the role-tree version this database was seeded with.
        db.SystemSettings.Add(new SystemSetting { Key = "Roles.TreeVersion", Value = "1" });
        // This save also writes the Cashier's new ParentRoleId, because the role is still tracked
        // by the context.
        await db.SaveChangesAsync();

        // Manager: full access on every module the owner gets.
        foreach (var module in Enum.GetValues<PermissionModule>().Where(m => OwnerPermissionDefaults.OwnerGets(m)))
        {
            // Full access on each module for which OwnerGets returns true, the same filter the
            // Manager backfill uses later.
            db.Permissions.Add(new Permission
            {
                RoleId = managerRole.Id, Module = module,
                CanView = true, CanAdd = true, CanEdit = true, CanDelete = true,
                CanApprove = true, CanPrint = true, CanExport = true, FullAccess = true
            });
        }

        // Cashier: view, add, print — no destructive or full-access rights
        var cashierModules = new[] { PermissionModule.Dashboard, PermissionModule.POS, PermissionModule.SalesInvoice, PermissionModule.Customers };
        // Four modules, each with view, add and print only.
        foreach (var module in cashierModules)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = cashierRole.Id, Module = module,
                CanView = true, CanAdd = true, CanEdit = false, CanDelete = false,
                CanApprove = false, CanPrint = true, CanExport = false, FullAccess = false
            });
        }

        await db.SaveChangesAsync();
    }

    private static async Task SeedSuperAdminAsync(RetailPosDbContext db)
    {
        // FirstAsync throws when no role named Manager exists. SeedAsync seeds roles before users
        // on a fresh database.
        var ownerRole = await db.Roles.FirstAsync(r => r.Name == "Manager");
        // The default password is stored only as a BCrypt hash.
        db.Users.Add(new User
        {
            Username = "owner",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Owner@123"),
            FullName = "Store Owner",
            // No placeholder address: one that sends nowhere would look valid.
            Email = null,
            RoleId = ownerRole.Id,
            IsActive = true
        });
        await db.SaveChangesAsync();
    }

    private static async Task SeedTaxComplianceModulesAsync(RetailPosDbContext db)
    {
        db.TaxComplianceModuleSettings.AddRange(
            new TaxComplianceModuleSettings { ProviderCode = "FBR", IsEnabled = false },
            new TaxComplianceModuleSettings { ProviderCode = "ZATCA", IsEnabled = false });
        await db.SaveChangesAsync();
    }

    private static async Task SeedCurrenciesAsync(RetailPosDbContext db)
    {
        // PKR uses 0 decimal places and SAR uses 2.
        db.Currencies.AddRange(
            new Currency { Code = "PKR", Name = "Pakistani Rupee", Symbol = "Rs.", DecimalPlaces = 0, IsActive = true },
            new Currency { Code = "SAR", Name = "Saudi Riyal", Symbol = "SAR", DecimalPlaces = 2, IsActive = true });
        await db.SaveChangesAsync();
    }

    private static async Task SeedBaseUnitsAsync(RetailPosDbContext db)
    {
        // Base units first, so the derived units below can reference their ids.
        var pcs = new Unit { Code = "UNT-001", Name = "Piece", Abbreviation = "Pcs", ConversionRate = 1, DecimalPlaces = 0, UnitType = UnitType.Regulated, UseInSales = true, UseInPurchase = true, IsActive = true };
        var kg  = new Unit { Code = "UNT-002", Name = "Kilogram", Abbreviation = "Kg", ConversionRate = 1, DecimalPlaces = 3, UnitType = UnitType.Regulated, UseInSales = true, UseInPurchase = true, IsActive = true };

        var ltr = new Unit { Code = "UNT-004", Name = "Liter", Abbreviation = "Ltr", ConversionRate = 1, DecimalPlaces = 3, UnitType = UnitType.Regulated, UseInSales = true, UseInPurchase = true, IsActive = true };

        // Saved before the derived units, so pcs, kg and ltr carry their generated ids for
        // BaseUnitId.
        db.Units.AddRange(pcs, kg,ltr);
        await db.SaveChangesAsync();

        // Gram and Milliliter have a rate of 0.001 against their base unit, and Carton has 24
        // against Piece. Gram and Milliliter are enabled for sales only; Carton is enabled for
        // purchases only.
        db.Units.AddRange(
            new Unit { Code = "UNT-003", Name = "Gram", Abbreviation = "Gm", BaseUnitId = kg.Id, ConversionRate = 0.001m, DecimalPlaces = 3, UnitType = UnitType.Regulated, UseInSales = true, UseInPurchase = false, IsActive = true },
            new Unit { Code = "UNT-005", Name = "Milliliter", Abbreviation = "Ml", BaseUnitId = ltr.Id, ConversionRate = 0.001m, DecimalPlaces = 3, UnitType = UnitType.Regulated, UseInSales = true, UseInPurchase = false, IsActive = true },
            new Unit { Code = "UNT-007", Name = "Carton", Abbreviation = "Ctn", BaseUnitId = pcs.Id, ConversionRate = 24m, DecimalPlaces = 0, UnitType = UnitType.Irregular, UseInSales = false, UseInPurchase = true, IsActive = true });
        await db.SaveChangesAsync();
    }

    private static async Task SeedTaxRatesAsync(RetailPosDbContext db)
    {
        // The brand flag picks the standard rate: 15 for the Arabian brand and 18 otherwise. Both
        // branches also add a zero-rated entry with VatCategory ZeroRated.
        if (Domain.Branding.AppBrand.IsArabian)
        {
            db.TaxRates.AddRange(
                new TaxRate { Name = "VAT Standard (15%)", Rate = 15, IsActive = true },
                new TaxRate { Name = "Zero Rated (0%)", Rate = 0m, VatCategory = VatCategory.ZeroRated, IsActive = true });
        }
        else
        {
            db.TaxRates.AddRange(
                new TaxRate { Name = "Standard Sales Tax (18%)", Rate = 18, IsActive = true },
                new TaxRate { Name = "Zero Rated (0%)", Rate = 0m, VatCategory = VatCategory.ZeroRated, IsActive = true });
        }
        await db.SaveChangesAsync();
    }

    private static async Task SeedDefaultWarehouseAsync(RetailPosDbContext db)
    {
        // Exactly one of the two warehouses is flagged as the main warehouse.
        db.Warehouses.AddRange(
            new Warehouse { Name = "Main Warehouse", IsMainWarehouse = true, IsActive = true },
            new Warehouse { Name = "Secondary Store", IsMainWarehouse = false, IsActive = true });
        await db.SaveChangesAsync();
    }

    private static async Task SeedDefaultTerminalAsync(RetailPosDbContext db)
    {
        // The current machine name is stored as MachineId, and this terminal is marked as the
        // host.
        db.Terminals.Add(new Terminal
        {
            Name = "POS-01",
            MachineId = Environment.MachineName,
            IsHostTerminal = true
        });
        await db.SaveChangesAsync();
    }

    private static async Task SeedChartOfAccountsAsync(RetailPosDbContext db)
    {
        // Ten system accounts, with codes grouped by type: 1000 to 1200 are assets, 2000
        // liability, 3000 equity, 4000 revenue, and 5000 to 5200 expenses.
        var accounts = new[]
        {
            new Account { Code = "1000", Name = "Cash in Hand", AccountType = AccountType.Asset, IsSystemAccount = true },
            new Account { Code = "1010", Name = "Bank Account", AccountType = AccountType.Asset, IsSystemAccount = true },
            new Account { Code = "1100", Name = "Accounts Receivable", AccountType = AccountType.Asset, IsSystemAccount = true },
            new Account { Code = "1200", Name = "Inventory", AccountType = AccountType.Asset, IsSystemAccount = true },
            new Account { Code = "2000", Name = "Accounts Payable", AccountType = AccountType.Liability, IsSystemAccount = true },
            new Account { Code = "3000", Name = "Owner's Equity", AccountType = AccountType.Equity, IsSystemAccount = true },
            new Account { Code = "4000", Name = "Sales Revenue", AccountType = AccountType.Revenue, IsSystemAccount = true },
            new Account { Code = "5000", Name = "Cost of Goods Sold", AccountType = AccountType.Expense, IsSystemAccount = true },
            new Account { Code = "5100", Name = "General Expenses", AccountType = AccountType.Expense, IsSystemAccount = true },
            new Account { Code = "5200", Name = "Salaries & Wages", AccountType = AccountType.Expense, IsSystemAccount = true },
        };
        // All ten accounts are inserted in one save.
        db.Accounts.AddRange(accounts);
        await db.SaveChangesAsync();
    }
}
