using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Diagnostics;

namespace RetailPOS.Infrastructure.Persistence;

public static class DbSeeder
{
    public static async Task SeedAsync(RetailPosDbContext db)
    {
        await EnsureSchemaExistsAsync(db);

        if (!await db.Roles.AnyAsync())
        {
            await SeedRolesAndPermissionsAsync(db);
        }

        // Some seed data doesn't depend on any other state -- the owner
        // login, the pre-registered FBR/ZATCA provider flags, and the
        // reference tables (units, tax rates, currencies) the POS screens
        // need before they can offer any choice at all -- and must not
        // require an existing terminal.
        if (!await db.Users.AnyAsync())
        {
            // Runs after the roles step, because SeedSuperAdminAsync looks up the Manager role
            // with FirstAsync, and that throws if no Manager role exists.
            await SeedSuperAdminAsync(db);
            await SeedTaxComplianceModulesAsync(db);
        }
        // Each reference table is checked on its own, so an empty one is filled even when the
        // others already hold rows.
        if (!await db.Units.AnyAsync()) await SeedBaseUnitsAsync(db);
        if (!await db.TaxRates.AnyAsync()) await SeedTaxRatesAsync(db);
        if (!await db.Currencies.AnyAsync()) await SeedCurrenciesAsync(db);

        // Everything below belongs to the installation it is created on:
        // a default warehouse, a physical POS register, a Chart of
        // Accounts, a walk-in customer, restaurant tables and supplier
        // defaults. Each is seeded only when its own table is still empty.
        if (!await db.Warehouses.AnyAsync())
        {
            await SeedDefaultWarehouseAsync(db);
        }

        if (!await db.Terminals.AnyAsync())
        {
            await SeedDefaultTerminalAsync(db);
        }

        if (!await db.Accounts.AnyAsync())
        {
            await SeedChartOfAccountsAsync(db);
        }

        // Only a walk-in account with no customers at all, never
        // "AccountType == Cash exists": a real shop whose every imported
        // customer is genuinely of type Cash hasn't asked to be reset to
        // just this one placeholder.
        if (!await db.Customers.AnyAsync())
        {
            await SeedWalkInCustomerAsync(db);
        }

        if (!await db.RestaurantTables.AnyAsync())
        {
            await SeedRestaurantTablesAsync(db);
        }

        if (!await db.SupplierGroups.AnyAsync())
        {
            await SeedSupplierDefaultsAsync(db);
        }

        // Demo/Test Mode adds sample catalogue data on top of the
        // defaults above, once, while no category exists yet.
        if (DemoMode.IsActive && !await db.Categories.AnyAsync())
        {
            // Demo data is seeded once, while Categories is still empty. After the first category
            // exists, later starts add nothing here, even with demo mode on.
            await DemoSampleData.SeedAsync(db, AppBrand.IsArabian);
        }

        // Document numbering configuration and the per-period sequence
        // counters are common to every installation regardless of whether
        // its demo data has been seeded above yet -- a real deployment
        // with demo mode off has every counter at zero here and must
        // still get a working sequence for its very first saved record.
        if (!await db.NumberingSequences.AnyAsync())
        {
            // This runs after the demo data, so the counts taken inside it include any sample
            // records seeded just above. Numbering then starts after them.
            await SeedNumberingDefaultsAsync(db);
        }

        // Each seeder saves its own rows. This final save persists anything the demo seeder may
        // still have pending.
        await db.SaveChangesAsync();
    }


    /// <summary>
    /// Seeds one general supplier group and the standard payment terms
    /// (cash on delivery, net 15, net 30).
    /// </summary>
    private static async Task SeedSupplierDefaultsAsync(RetailPosDbContext db)
    {
        // Cash on Delivery has Days = 0, meaning payment is due on delivery. The net terms are due
        // that many days later.
        var generalGroup = new SupplierGroup { Name = "General Suppliers" };
        db.SupplierGroups.Add(generalGroup);
        db.PaymentTerms.AddRange(
            new PaymentTerm { Name = "Cash on Delivery", Days = 0 },
            new PaymentTerm { Name = "Net 15", Days = 15 },
            new PaymentTerm { Name = "Net 30", Days = 30 });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Restaurant Mode empty state: six blank, clearly-named tables across
    /// two sections -- nothing here presumes a floor layout, table count,
    /// or that a fancy floor plan builder exists at all; an owner can
    /// rename, resection, resize, or delete any of these from
    /// Administration &gt; Settings &gt; Table Management, exactly as they
    /// would a table added later. Seeded unconditionally rather than
    /// DemoMode-only, because Retail/POS mode hides this whole area and
    /// never asks for it.
    /// </summary>
    private static async Task SeedRestaurantTablesAsync(RetailPosDbContext db)
    {
        var tables = new[]
        {
            new RestaurantTable { Name = "T1", SectionName = "Main Hall", Capacity = 4 },
            new RestaurantTable { Name = "T2", SectionName = "Main Hall", Capacity = 4 },
            new RestaurantTable { Name = "T3", SectionName = "Main Hall", Capacity = 2 },
            new RestaurantTable { Name = "T4", SectionName = "Main Hall", Capacity = 6 },
            new RestaurantTable { Name = "T5", SectionName = "Terrace", Capacity = 4 },
            new RestaurantTable { Name = "T6", SectionName = "Terrace", Capacity = 4 },
        };
        db.RestaurantTables.AddRange(tables);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Brings the database schema up to date: takes a safety backup of an
    /// existing database with pending migrations, patches and stamps a
    /// legacy database that predates migrations, runs the migrations, and
    /// then tops up the built-in roles with any newly added modules.
    /// </summary>
    private static async Task EnsureSchemaExistsAsync(RetailPosDbContext db)
    {
        // A customer's Hostinger database may already contain every table
        // (a dump taken mid-development, or a re-provision that preserved
        // an earlier customer's data) without ever having a
        // __EFMigrationsHistory row.
        //
        // Three cases distinguish an existing database from a brand-new
        // one:
        //
        //   * History already exists (this database was stamped once
        //     before): the normal path below applies just whatever's
        //     genuinely new since then.
        //   * No history but real POS tables already exist (a customer
        //     whose database was filled by a raw SQL dump before
        //     migrations existed): the baseline migration would fail
        //     outright trying to CREATE tables that already exist, so
        //     apply only the genuinely-additive columns any existing
        //     customer could already be missing, then stamp the baseline
        //     as applied so it is never executed against this database
        //     again.
        //   * No history and no real tables (a genuinely new, empty
        //     database): the ordinary path applies every migration, in
        //     order, from the start, with nothing to skip or patch.
        var alreadyOnMigrations = (await db.Database.GetAppliedMigrationsAsync()).Any();
        // alreadyOnMigrations short-circuits, so the Roles probe only runs for a database with no
        // history. SQLite is never treated as a legacy schema: its blank file always takes the
        // ordinary path of every migration from the start.
        var hasExistingSchema = alreadyOnMigrations
            || (!db.Database.IsSqlite() && await HasLegacySchemaAsync(db));
        // Take a safety backup before updating an EXISTING database that
        // actually has pending migrations to apply -- not on a brand-new
        // empty database (nothing to lose yet, and there's no schema for a
        // backup to capture), and not when nothing's pending either (a
        // routine restart with no update must never write a backup file).
        if (hasExistingSchema
            && (await db.Database.GetPendingMigrationsAsync()).Any())
        {
            // The backup runs before the raw additive patches below as well as before
            // MigrateAsync, so the copy captures the database exactly as it was found.
            await BackUpBeforeMigrationAsync(db);
        }

        // This repeats the legacy test from line 172 rather than reusing hasExistingSchema,
        // because that flag is also true for a database that is already on migrations, and
        // patching and stamping must only happen when there is no history at all.
        if (!alreadyOnMigrations && !db.Database.IsSqlite() && await HasLegacySchemaAsync(db))
        {
            // Older versions of this codebase created several tables
            // (notably the Customer Ledger / Supplier Ledger feature) by
            // patching an existing database directly through raw SQL,
            // with no EF Core migration ever recorded for them. Simply
            // applying every migration in order would try to CREATE those
            // tables a second time and fail, leaving the database
            // half-updated.
            //
            // Instead, apply only the genuinely additive changes any
            // existing customer's database could already be missing ...
            await ApplyAdditiveColumnPatchesAsync(db);

            // ... then stamp the baseline migration as already applied,
            // WITHOUT executing its Up() method, so the normal
            // MigrateAsync() below only builds migrations added after it.
            await StampBaselineMigrationAppliedAsync(db);
        }

        try
        {
            await db.Database.MigrateAsync();
        }
        catch (Exception ex)
        {
            // Recorded and surfaced as its own exception type (never
            // swallowed silently) so startup can show a dedicated update
            // failure message, including where the safety backup is.
            LocalLog.Write("migration", "Database migration FAILED", ex);
            // The backup sentence is added only when a backup path was recorded during this
            // startup. The original exception is kept as the inner exception.
            throw new DatabaseMigrationException(
                "The database could not be updated to this version of ArabianPOS: "
                + ex.Message
                + (LastMigrationBackupPath is null
                    ? ""
                    : " A safety backup taken just before the update is at " + LastMigrationBackupPath + ".")
                + " Details were written to " + LocalLog.LogDirectory + ".",
                ex);
        }

        // Permission top-ups run only after MigrateAsync, so the Permissions and Roles tables
        // already have this version's shape. The Super Admin top-up returns early when that role
        // is absent, and the Manager top-up returns early when it is present, so at most one of
        // the two adds rows.
        await BackfillNewPermissionModulesForSuperAdminAsync(db);
        await BackfillNewPermissionModulesForManagerAsync(db);
    }

    /// <summary>
    /// Where a safety backup taken just before a database migration was
    /// written, if one happened this startup (null otherwise) -- surfaced
    /// to the owner's Startup Failed / post-update notice so they always
    /// know a rollback point exists.
    /// </summary>
    public static string? LastMigrationBackupPath { get; private set; }

    /// <summary>
    /// Set when a safety backup could not be taken (disk full, folder not
    /// writable) but the update still went ahead.
    /// </summary>
    public static string? LastMigrationBackupWarning { get; private set; }

    /// <summary>
    /// Takes a best-effort copy of the entire current database into
    /// <see cref="Infrastructure.Services.BackupService.GetDefaultBackupFolder"/>
    /// before a pending migration runs, so a failed or unexpectedly
    /// destructive update is always recoverable from a known-good file
    /// rather than requiring someone to have remembered a manual backup.
    /// Never blocks the update outright on failure -- a store that can't
    /// back up (its drive is full, its backup folder is read-only) would
    /// otherwise be stuck unable to start its own already-updated database
    /// at all -- but always records WHY no backup happened so that's
    /// visible afterwards, never silently swallowed.
    /// </summary>
    private static async Task BackUpBeforeMigrationAsync(RetailPosDbContext db)
    {
        // Both properties are reset first, so values from an earlier call in the same process
        // never survive into this attempt's outcome.
        LastMigrationBackupPath = null;
        LastMigrationBackupWarning = null;
        // A dedicated BackupService over the same context. It is used only to resolve folders and
        // to take the pre-migration backup.
        var backupService = new Infrastructure.Services.BackupService(db, null);

        // An installation can have TWO independent configured backup
        // folders at once: the folder the automatic backup runner
        // resolves, and the application-wide default backup folder. Try
        // every candidate rather than assuming either one alone is the
        // only place a backup could legitimately go.
        var candidates = new List<string?>
        {
            Infrastructure.Services.AutomaticBackupRunner.ResolveFolder(backupService),
        };
        var defaultFolder = backupService.GetDefaultBackupFolder();
        // Folder paths are compared case-insensitively. When the runner's folder and the default
        // folder differ only in letter case, the default folder is not tried a second time.
        if (!candidates.Contains(defaultFolder, StringComparer.OrdinalIgnoreCase))
        {
            candidates.Add(defaultFolder);
        }

        Exception? lastException = null;
        // Candidates are tried in order, and the first successful backup ends the method. A later
        // folder is only reached after an earlier one has thrown.
        foreach (var folder in candidates)
        {
            try
            {
                var result = await backupService.BackupBeforeMigrationAsync(folder);
                LastMigrationBackupPath = result.FilePath;
                LocalLog.Write("migration", $"Pre-migration backup OK: {result.FilePath}");
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                LocalLog.Write("migration", $"Pre-migration backup into '{folder}' failed", ex);
            }
        }

        // Embedded SQLite has no SQL Server backup engine to call --
        // every candidate above failed, but the database itself is still a
        // plain file, so a plain file copy is a viable rollback point.
        if (db.Database.IsSqlite())
        {
            try
            {
                var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(
                    db.Database.GetDbConnection().ConnectionString);
                var dataSource = builder.DataSource;
                // A data source that is not an existing file produces no copy here. The method
                // then falls through to the warning with the last backup failure, if any.
                if (File.Exists(dataSource))
                {
                    var folder = backupService.GetDefaultBackupFolder();
                    Directory.CreateDirectory(folder);
                    var filePath = Path.Combine(
                        folder,
                        $"PreMigrate_{Path.GetFileNameWithoutExtension(dataSource)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.bak");
                    File.Copy(dataSource, filePath);
                    LastMigrationBackupPath = filePath;
                    LocalLog.Write("migration", $"Pre-migration file copy OK: {filePath}");
                    return;
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
                LocalLog.Write("migration", "Pre-migration file copy failed", ex);
            }
        }

        // lastException can be null, for example on SQLite when the file copy was skipped without
        // an exception. The message then shows empty parentheses, and the warning is still
        // recorded.
        LastMigrationBackupWarning =
            $"No safety backup could be taken before the database update ({lastException?.Message}). "
            + "The update went ahead so the shop can keep trading.";
        LocalLog.Write("migration", LastMigrationBackupWarning);
    }

    /// <summary>
    /// Tells whether a reachable database already holds this app's schema
    /// (its Roles table can be queried), as opposed to a blank database.
    /// </summary>
    private static async Task<bool> HasLegacySchemaAsync(RetailPosDbContext db)
    {
        // "Legacy" here genuinely means "this database already has THIS
        // app's schema" (raw SQL-era tables like Roles), as opposed to a
        // blank database provisioned by the hosting provider that simply
        // doesn't know this app's schema at all. Being able to connect is
        // not enough on its own; asking for Roles directly tells a
        // genuinely blank database apart from one that actually has this
        // app's schema in it already.
        if (!await db.Database.CanConnectAsync())
            return false;

        try
        {
            // This query throws when the Roles table does not exist. The catch turns that into
            // false, which marks a blank database. An empty Roles table still returns true.
            await db.Roles.AsNoTracking().Select(r => r.Id).FirstOrDefaultAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Inserts a row into <c>__EFMigrationsHistory</c> for the one
    /// migration that represents this whole repository's pre-migrations
    /// schema (the earliest one by ordinal ID), creating the history
    /// table first if it doesn't exist yet. Called only when
    /// <see cref="HasLegacySchemaAsync"/> found this app's schema in a
    /// database with no applied migrations at all.
    /// </summary>
    private static async Task StampBaselineMigrationAppliedAsync(RetailPosDbContext db)
    {
        var historyRepository = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IHistoryRepository>();
        var migrationsAssembly = db.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsAssembly>();

        // Migration IDs begin with a sortable timestamp, so an ordinal sort puts the earliest
        // migration first. That earliest one is taken as the baseline that built the whole
        // pre-migrations schema. First() throws if the assembly holds no migrations.
        var baselineMigrationId = migrationsAssembly.Migrations.Keys
            .OrderBy(id => id, StringComparer.Ordinal)
            .First();

        // A database that has never been migrated has no __EFMigrationsHistory table, and the
        // insert below would fail without it.
        if (!await historyRepository.ExistsAsync())
        {
            await db.Database.ExecuteSqlRawAsync(historyRepository.GetCreateScript());
        }

        // The row records the running EF Core product version, as MigrateAsync does for rows it
        // writes itself. Only the migration ID decides what counts as applied.
        var historyRow = new Microsoft.EntityFrameworkCore.Migrations.HistoryRow(
            baselineMigrationId,
            Microsoft.EntityFrameworkCore.Infrastructure.ProductInfo.GetVersion());
        // Only the history row is written. The baseline's Up() never runs here, so MigrateAsync
        // later skips it and builds only the migrations after it.
        await db.Database.ExecuteSqlRawAsync(historyRepository.GetInsertScript(historyRow));
    }

    /// <summary>
    /// Same single-row-per-module top-up as
    /// <see cref="BackfillNewPermissionModulesForSuperAdminAsync"/>, but
    /// only for a database without a Super Admin role, and only for
    /// modules <see cref="OwnerPermissionDefaults.OwnerGets"/> allows the
    /// shop owner. Modules the Manager role already has a row for stay
    /// untouched so a deliberately-unchecked module is never silently
    /// re-granted.
    /// </summary>
    private static async Task BackfillNewPermissionModulesForManagerAsync(RetailPosDbContext db)
    {
        if (await db.Roles.AnyAsync(r => r.Name == "Super Admin"))
        {
            return;
        }

        var managerRole = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Manager" && r.IsSystemRole);
        if (managerRole is null)
        {
            return;
        }

        // IgnoreQueryFilters also counts rows that the context's global filters would hide. A
        // module whose row is filtered out is therefore still treated as granted and is not added
        // a second time.
        var alreadyGranted = await db.Permissions.IgnoreQueryFilters()
            .Where(p => p.RoleId == managerRole.Id)
            .Select(p => p.Module)
            .ToListAsync();
        var alreadyGrantedSet = alreadyGranted.ToHashSet();
        var missing = Enum.GetValues<PermissionModule>()
            .Where(m => !alreadyGrantedSet.Contains(m) && OwnerPermissionDefaults.OwnerGets(m));
        foreach (var module in missing)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = managerRole.Id,
                Module = module,
                CanView = true,
                CanAdd = true,
                CanEdit = true,
                CanDelete = true,
                CanApprove = true,
                CanPrint = true,
                CanExport = true,
                FullAccess = true,
            });
        }
        // When nothing is missing, this saves with nothing pending.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Tops up an existing Super Admin role with a full-access row for
    /// every module it has no row for yet, so modules added after that
    /// role was first seeded are granted too.
    /// </summary>
    private static async Task BackfillNewPermissionModulesForSuperAdminAsync(RetailPosDbContext db)
    {
        var superAdminRole = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Super Admin");
        if (superAdminRole is null)
        {
            return;
        }

        var alreadyGranted = await db.Permissions.Where(p => p.RoleId == superAdminRole.Id)
            .Select(p => p.Module)
            .ToListAsync();
        var alreadyGrantedSet = alreadyGranted.ToHashSet();
        // Materialised into a list so that the Count check below and the loop both use the same
        // evaluated set of modules.
        var missing = Enum.GetValues<PermissionModule>().Where(m => !alreadyGrantedSet.Contains(m)).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        foreach (var module in missing)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = superAdminRole.Id,
                Module = module,
                CanView = true,
                CanAdd = true,
                CanEdit = true,
                CanDelete = true,
                CanApprove = true,
                CanPrint = true,
                CanExport = true,
                FullAccess = true
            });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Applies only the genuinely-additive schema changes a newer
    /// codebase version expects to already exist but an existing
    /// customer's database (whose schema came from the older,
    /// non-migrations era) could still be missing -- each one guarded by
    /// an existence check, never a rename of a column or a drop, so it is
    /// safe to run against a database that already has them.
    ///
    /// Add to this list whenever a future feature ships with new columns
    /// a database created by the version BEFORE it could still lack,
    /// and never anything that isn't idempotent.
    /// </summary>
    private static async Task ApplyAdditiveColumnPatchesAsync(RetailPosDbContext db)
    {
        // Fuel Sales Entry Module: NozzleCreditSales gained a dedicated
        // SlipDate and SlipNo, and CustomerPayments/SupplierPayments each
        // gained a dedicated SlipNo/Notes.
        //
        // SlipDate is added as nullable first, filled from
        // CAST(EntryTime AS date), then tightened to its real
        // non-nullable datetime2 shape in a second step.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('NozzleCreditSales', 'SlipDate') IS NULL ALTER TABLE NozzleCreditSales ADD SlipDate datetime2 NULL;");
        // This must run between the nullable ADD above and the NOT NULL change below. Tightening
        // the column while any row still has a NULL SlipDate would fail. Rerunning it is harmless
        // because it only touches rows that are still NULL.
        await db.Database.ExecuteSqlRawAsync(@"UPDATE NozzleCreditSales SET SlipDate = CAST(EntryTime AS date) WHERE SlipDate IS NULL;");
        // This is unguarded, so it runs on every pass through the patches. That is fine once the
        // column already exists as non-nullable datetime2 with no NULLs left.
        await db.Database.ExecuteSqlRawAsync(@"ALTER TABLE NozzleCreditSales ALTER COLUMN SlipDate datetime2 NOT NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('NozzleCreditSales', 'SlipNo') IS NULL ALTER TABLE NozzleCreditSales ADD SlipNo nvarchar(50) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('CustomerPayments', 'SlipNo') IS NULL ALTER TABLE CustomerPayments ADD SlipNo nvarchar(50) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('CustomerPayments', 'Notes') IS NULL ALTER TABLE CustomerPayments ADD Notes nvarchar(500) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('SupplierPayments', 'SlipNo') IS NULL ALTER TABLE SupplierPayments ADD SlipNo nvarchar(50) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('SupplierPayments', 'Notes') IS NULL ALTER TABLE SupplierPayments ADD Notes nvarchar(500) NULL;");

        // "Emergency Transfer to Another Client": flags a transit/dispatch
        // entry that was immediately dispatched to a different registered
        // client rather than delivered in person -- defaults to false so
        // every existing row's own behaviour is unchanged.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('NozzleCreditSales', 'IsEmergencyTransfer') IS NULL ALTER TABLE NozzleCreditSales ADD IsEmergencyTransfer bit NOT NULL DEFAULT 0;");

        // Invoices settled at the till (any payment mode other than
        // credit) have no matching payment row, so a paid amount
        // recalculated purely from payment rows would drop to zero.
        // Backfill them as fully paid. Guarded by AmountPaid = 0 AND
        // NetTotal > 0 so it can never touch a row that already carries
        // a paid amount.
        await db.Database.ExecuteSqlRawAsync(@"UPDATE SalesInvoices SET AmountPaid = NetTotal WHERE Status = 2 AND PaymentMode <> 4 AND AmountPaid = 0 AND NetTotal > 0;");

        // Document numbering centralization (Settings > Numbering): every
        // document number is issued serially, at save time, off a row in
        // this table rather than calculated independently per
        // service/form (which let two registers on one installation read
        // the same "next number" and race each other). Base records get
        // their own fixed prefix (TNK-/PMP-/NOZ-/PRD-/CUS-/SUP-/CAT-/UOM-),
        // enabled below; the rows themselves are seeded by
        // SeedNumberingDefaultsAsync.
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
        // Only the base-record entity types are switched on. Any other row in NumberingSequences
        // keeps whatever IsEnabled it already had.
        await db.Database.ExecuteSqlRawAsync(
            "UPDATE NumberingSequences SET IsEnabled = 1 WHERE IsEnabled = 0 AND EntityType IN ('Tank', 'Pump', 'Nozzle', 'Product', 'Customer', 'Supplier', 'Category', 'Unit');");

        // Top up NextSequence on this already-provisioned database from
        // its own real existing rows, so the very first centrally-issued
        // number after this update is always strictly greater than
        // everything already in the system -- never a duplicate of an
        // existing Tank code / Customer code / product code / etc.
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

        // CustomerPayments.ReceiptNo / SupplierPayments.ReceiptNo: a
        // UNIQUE index is the actual anti-duplicate guarantee against a
        // count-then-insert race. Attempted best-effort: a database that
        // already holds duplicates simply keeps running without it.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomerPayments_ReceiptNo')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_CustomerPayments_ReceiptNo ON CustomerPayments (ReceiptNo);
    END TRY
    BEGIN CATCH
    END CATCH
END");
        // Same best-effort pattern as the customer index just above. If existing duplicate
        // ReceiptNo values make CREATE fail, the CATCH leaves the table without the index, and the
        // next pass through these patches tries again.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SupplierPayments_ReceiptNo')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_SupplierPayments_ReceiptNo ON SupplierPayments (ReceiptNo);
    END TRY
    BEGIN CATCH
    END CATCH
END");

        // Login lockout: failed-attempt counter and lockout end time.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Users', 'FailedLoginAttempts') IS NULL ALTER TABLE Users ADD FailedLoginAttempts int NOT NULL DEFAULT 0;");
        // Nullable with no default, so every existing user starts with no lockout end time.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Users', 'LockoutEndUtc') IS NULL ALTER TABLE Users ADD LockoutEndUtc datetime2 NULL;");

        // Terminal machine identity: unique whenever it is set.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Terminals', 'MachineGuid') IS NULL ALTER TABLE Terminals ADD MachineGuid nvarchar(64) NULL;");
        // The filter WHERE MachineGuid IS NOT NULL lets any number of terminals leave MachineGuid
        // unset, while two terminals may never share one non-null value.
        await db.Database.ExecuteSqlRawAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Terminals_MachineGuid')
BEGIN
    BEGIN TRY
        CREATE UNIQUE INDEX IX_Terminals_MachineGuid ON Terminals (MachineGuid) WHERE MachineGuid IS NOT NULL;
    END TRY
    BEGIN CATCH
    END CATCH
END");

        // Tank geometry (shape, end caps, dimensions), dip readings in mm
        // and a per-tank dip chart -- all nullable or brand-new, so every
        // existing tank keeps working unchanged.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'ShapeType') IS NULL ALTER TABLE Tanks ADD ShapeType int NULL;");
        // Nullable, so a tank with no geometry entered keeps its existing behaviour.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'EndCapType') IS NULL ALTER TABLE Tanks ADD EndCapType int NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'DiameterMm') IS NULL ALTER TABLE Tanks ADD DiameterMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'LengthMm') IS NULL ALTER TABLE Tanks ADD LengthMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'WidthMm') IS NULL ALTER TABLE Tanks ADD WidthMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'HeightMm') IS NULL ALTER TABLE Tanks ADD HeightMm decimal(18,4) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('TankDipReadings', 'DipReadingMm') IS NULL ALTER TABLE TankDipReadings ADD DipReadingMm decimal(18,4) NULL;");
        // Because of the unique index on (TankId, DipMm), a dip chart holds at most one volume per
        // dip depth for each tank.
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

        // Terminal-aware payment columns. Rows created before this
        // feature set never recorded which terminal they came from, so
        // they simply stay NULL.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('CustomerPayments', 'TerminalId') IS NULL ALTER TABLE CustomerPayments ADD TerminalId int NULL;");
        // These five TerminalId columns are all nullable, and none is backfilled.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('SupplierPayments', 'TerminalId') IS NULL ALTER TABLE SupplierPayments ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('PurchaseInvoices', 'TerminalId') IS NULL ALTER TABLE PurchaseInvoices ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Expenses', 'TerminalId') IS NULL ALTER TABLE Expenses ADD TerminalId int NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('SalaryPayments', 'TerminalId') IS NULL ALTER TABLE SalaryPayments ADD TerminalId int NULL;");

        // A default of 0 fills every existing purchase invoice with payment mode 0.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('PurchaseInvoices', 'PaymentMode') IS NULL ALTER TABLE PurchaseInvoices ADD PaymentMode int NOT NULL DEFAULT 0;");

        // Tank.ClearanceMm (Clearance Height (mm)) -- subtracted from
        // Height (mm) before computing Usage (%), so 0% genuinely means
        // "as empty as the system tracks" (clearance reached) rather than
        // physically empty. Additive with a default, so a database that
        // predates it simply keeps working, with every existing tank
        // treated as Clearance Height (mm) = 0 until the owner sets a
        // real measurement.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Tanks', 'ClearanceMm') IS NULL ALTER TABLE Tanks ADD ClearanceMm decimal(18,4) NOT NULL DEFAULT 0;");

        // ZATCA Saudi e-invoicing rollout -- the settings, chain state and
        // submission tables are brand-new, followed by the customer's
        // buyer-identification columns.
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
        // The buyer-identification columns on Customers are all nullable, so existing customers
        // need no values.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'VatNumber') IS NULL ALTER TABLE Customers ADD VatNumber nvarchar(20) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'Crn') IS NULL ALTER TABLE Customers ADD Crn nvarchar(20) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'BuildingNumber') IS NULL ALTER TABLE Customers ADD BuildingNumber nvarchar(10) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'District') IS NULL ALTER TABLE Customers ADD District nvarchar(100) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'PostalCode') IS NULL ALTER TABLE Customers ADD PostalCode nvarchar(10) NULL;");
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('Customers', 'AdditionalNumber') IS NULL ALTER TABLE Customers ADD AdditionalNumber nvarchar(20) NULL;");

        // VAT category per tax rate -- default 0 ("Not specified")
        // preserves whatever any install's own TaxRates rows already were.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('TaxRates', 'VatCategory') IS NULL ALTER TABLE TaxRates ADD VatCategory int NOT NULL DEFAULT 0;");

        // Tax Inclusive prices toggle: additive, defaults to false so every
        // install already running keeps exactly the pricing math it was
        // built around until the setting is switched on.
        await db.Database.ExecuteSqlRawAsync(@"IF COL_LENGTH('ZatcaSettings', 'PricesIncludeVat') IS NULL ALTER TABLE ZatcaSettings ADD PricesIncludeVat bit NOT NULL DEFAULT 0;");

        // Currency management (Settings > Currencies): creates the table
        // only; its default rows are seeded by SeedCurrenciesAsync.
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

        // Naming-convention drift repair: primary keys that SQL Server
        // named itself (is_system_named = 1) under the raw legacy SQL path
        // are renamed to EF Core's PK_{Table} convention, and the ZATCA
        // chain-state index gets its conventional name. Both renames
        // check that the target name is still free first.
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

    private static async Task SeedWalkInCustomerAsync(RetailPosDbContext db)
    {
        // Only seeded while Customers is empty, so imported customers are never joined by a second
        // placeholder.
        db.Customers.Add(new Customer
        {
            Code = "CUS-0001",
            Name = "Walk-in Customer",
            Type = CustomerAccountType.Cash,
            CreditLimit = 0m,
            OpeningBalance = 0m,
            DiscountPct = 0m,
            TaxExempt = false,
            IsActive = true
        });

        await db.SaveChangesAsync();
    }

    private static async Task SeedRolesAndPermissionsAsync(RetailPosDbContext db)
    {
        var cashierRole = new Role { Name = "Cashier", Description = "Process sales and handle payments.", IsSystemRole = true, IsActive = true };
        var managerRole = new Role { Name = "Manager", Description = "Runs the shop: every business screen, and from Administration and Settings only what the vendor has allowed.", IsSystemRole = true, IsActive = true };
        db.Roles.AddRange(cashierRole, managerRole);
        // Saved before any permission rows are added, so cashierRole.Id and managerRole.Id hold
        // their generated keys when the permissions reference them.
        await db.SaveChangesAsync();

        // Manager starts with every module OwnerPermissionDefaults gives
        // a shop owner, one row apiece, Full Access on.
        foreach (var module in Enum.GetValues<PermissionModule>().Where(OwnerPermissionDefaults.OwnerGets))
        {
            db.Permissions.Add(new Permission
            {
                RoleId = managerRole.Id,
                Module = module,
                CanView = true,
                CanAdd = true,
                CanEdit = true,
                CanDelete = true,
                CanApprove = true,
                CanPrint = true,
                CanExport = true,
                FullAccess = true
            });
        }

        // Cashier gets view, add and print on the front-of-house modules
        // only.
        var cashierModules = new[]
        {
            PermissionModule.Dashboard,
            PermissionModule.PointOfSale,
            PermissionModule.SalesInvoices,
            PermissionModule.SalesReturns,
        };
        foreach (var module in cashierModules)
        {
            db.Permissions.Add(new Permission
            {
                RoleId = cashierRole.Id,
                Module = module,
                CanView = true,
                CanAdd = true,
                CanEdit = false,
                CanDelete = false,
                CanApprove = false,
                CanPrint = true,
                CanExport = false,
                FullAccess = false
            });
        }

        await db.SaveChangesAsync();
    }

    private static async Task SeedSuperAdminAsync(RetailPosDbContext db)
    {
        // Takes the first role named Manager, whether or not it is a system role.
        var managerRole = await db.Roles.FirstAsync(r => r.Name == "Manager");
        // The shop owner's first login uses this default account under
        // the Manager role. This step only runs when the database has no
        // users at all.
        db.Users.Add(new User
        {
            Username = "owner",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Owner@123"),
            FullName = "Store Owner",
            Email = null,
            RoleId = managerRole.Id,
            IsActive = true,
        });
        await db.SaveChangesAsync();
    }

    private static async Task SeedTaxComplianceModulesAsync(RetailPosDbContext db)
    {
        // Both providers are registered but stay disabled until turned on
        // in Settings.
        db.TaxComplianceModuleSettings.AddRange(
            new TaxComplianceModuleSettings { ProviderCode = "FBR", IsEnabled = false },
            new TaxComplianceModuleSettings { ProviderCode = "ZATCA", IsEnabled = false });
        await db.SaveChangesAsync();
    }

    private static async Task SeedCurrenciesAsync(RetailPosDbContext db)
    {
        db.Currencies.AddRange(
            new Currency { Code = "PKR", Name = "Pakistani Rupee", Symbol = "Rs.", DecimalPlaces = 0, IsActive = true },
            new Currency { Code = "SAR", Name = "Saudi Riyal", Symbol = "SAR", DecimalPlaces = 2, IsActive = true });
        await db.SaveChangesAsync();
    }

    private static async Task SeedBaseUnitsAsync(RetailPosDbContext db)
    {
        // These unit codes use the UNT- prefix, while the Unit numbering sequence counts codes
        // starting with UOM-. These seeded units therefore do not raise that counter.
        var pcs = new Unit { Code = "UNT-001", Name = "Piece", Abbreviation = "Pcs", ConversionRate = 1m, DecimalPlaces = 0, UnitType = UnitType.Base, UseInSales = true, UseInPurchase = true, IsActive = true };
        var kg = new Unit { Code = "UNT-002", Name = "Kilogram", Abbreviation = "Kg", ConversionRate = 1m, DecimalPlaces = 3, UnitType = UnitType.Base, UseInSales = true, UseInPurchase = true, IsActive = true };
        var ltr = new Unit { Code = "UNT-004", Name = "Liter", Abbreviation = "Ltr", ConversionRate = 1m, DecimalPlaces = 3, UnitType = UnitType.Base, UseInSales = true, UseInPurchase = true, IsActive = true };

        db.Units.AddRange(pcs, kg, ltr);
        // Saved first so that kg.Id, ltr.Id and pcs.Id are generated before the derived units
        // below reference them as BaseUnitId.
        await db.SaveChangesAsync();

        // GRAM, ML, and CARTON relate to a base unit through a fixed,
        // pre-known conversion (g per kg, ml per L, pc per carton).
        db.Units.AddRange(
            new Unit { Code = "UNT-003", Name = "Gram", Abbreviation = "Gm", BaseUnitId = kg.Id, ConversionRate = 0.001m, DecimalPlaces = 3, UnitType = UnitType.Base, UseInSales = true, UseInPurchase = false, IsActive = true },
            new Unit { Code = "UNT-005", Name = "Milliliter", Abbreviation = "Ml", BaseUnitId = ltr.Id, ConversionRate = 0.001m, DecimalPlaces = 3, UnitType = UnitType.Base, UseInSales = true, UseInPurchase = false, IsActive = true },
            new Unit { Code = "UNT-007", Name = "Carton", Abbreviation = "Ctn", BaseUnitId = pcs.Id, ConversionRate = 24m, DecimalPlaces = 0, UnitType = UnitType.Secondary, UseInSales = false, UseInPurchase = true, IsActive = true });

        await db.SaveChangesAsync();
    }

    private static async Task SeedTaxRatesAsync(RetailPosDbContext db)
    {
        db.TaxRates.AddRange(
            new TaxRate { Name = "Standard Sales Tax (17%)", Rate = 17m, IsActive = true },
            new TaxRate { Name = "Zero Rated (0%)", Rate = 0m, IsActive = true });

        // Arabian brand only: Saudi VAT's standard 15% is a row of the
        // same TaxRate entity, added alongside the rows above.
        if (Domain.Branding.AppBrand.IsArabian)
        {
            db.TaxRates.Add(new TaxRate { Name = "VAT Standard (15%)", Rate = 15m, IsActive = true });
        }

        await db.SaveChangesAsync();
    }

    private static async Task SeedDefaultWarehouseAsync(RetailPosDbContext db)
    {
        db.Warehouses.AddRange(
            new Warehouse { Name = "Main Warehouse", IsMainWarehouse = true, IsActive = true },
            new Warehouse { Name = "Secondary Store", IsMainWarehouse = false, IsActive = true });

        await db.SaveChangesAsync();
    }

    private static async Task SeedDefaultTerminalAsync(RetailPosDbContext db)
    {
        // The first terminal ever created on a fresh database is this
        // machine's own host terminal.
        db.Terminals.Add(new Terminal { Name = "POS-01", MachineId = Environment.MachineName, IsHostTerminal = true });
        await db.SaveChangesAsync();
    }

    private static async Task SeedChartOfAccountsAsync(RetailPosDbContext db)
    {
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
        // Every seeded account is marked as a system account.
        db.Accounts.AddRange(accounts);
        await db.SaveChangesAsync();
    }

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

    private static async Task SeedNumberingDefaultsAsync(RetailPosDbContext db)
    {
        // Every transaction document number (sales/purchase invoices,
        // returns, stock adjustment/count/transfer, production orders,
        // restaurant dine-in bills, payment receipts) keeps its own fixed
        // monthly prefix (INV-YYMM-, PI-YYMM-, ...) and resets each
        // calendar month; base records and manual journal vouchers use a
        // running number that never resets. Each counter starts after the
        // matching records that already exist.
        var now = DateTime.UtcNow;
        // "yyMM" gives four digits, year then month, and this matches the key that the monthly
        // count queries below build into each prefix. It uses UTC, so near a month boundary it can
        // differ from the shop's local month.
        var monthKey = now.ToString("yyMM");
        var yearKey = now.ToString("yyyy");
        async Task SeedOneAsync(
            string entityType,
            bool isEnabled,
            string prefix,
            NumberingResetPeriod resetPeriod,
            int paddingWidth,
            Func<Task<int>>? countAlreadyIssuedAsync = null)
        {
            // Each entity type is seeded at most once. The unique index on EntityType would reject
            // a second row for the same type anyway.
            if (await db.NumberingSequences.AnyAsync(x => x.EntityType == entityType))
                return;

            // The next number continues after the records already issued. For example, 12 existing
            // invoices starting with INV-{monthKey}- give NextSequence = 13. With no counter
            // function, the sequence starts at 1.
            var alreadyIssued = countAlreadyIssuedAsync is not null
                ? await countAlreadyIssuedAsync()
                : 0;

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
                    NumberingResetPeriod.Yearly => yearKey,
                    _ => null,
                },
                NextSequence = alreadyIssued + 1,
            });
            // Saved per entity type, so a counter seeded earlier is already in place if a later
            // count query fails.
            await db.SaveChangesAsync();
        }

        await SeedOneAsync("Tank", true, "TNK-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Tanks.IgnoreQueryFilters().Where(t => t.Code.StartsWith("TNK-")).Select(t => t.Code).ToListAsync(), "TNK-"));
        await SeedOneAsync("Pump", true, "PMP-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Pumps.IgnoreQueryFilters().Where(p => p.Code.StartsWith("PMP-")).Select(p => p.Code).ToListAsync(), "PMP-"));
        await SeedOneAsync("Nozzle", true, "NOZ-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Nozzles.IgnoreQueryFilters().Where(n => n.NozzleNumber.StartsWith("NOZ-")).Select(n => n.NozzleNumber).ToListAsync(), "NOZ-"));
        await SeedOneAsync("Product", true, "PRD-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Products.IgnoreQueryFilters().Where(p => p.Code.StartsWith("PRD-")).Select(p => p.Code).ToListAsync(), "PRD-"));
        // The walk-in customer seeded earlier in SeedAsync is coded CUS-0001. On a fresh database
        // the highest number is therefore 1, and the first issued customer code continues at 2.
        await SeedOneAsync("Customer", true, "CUS-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Customers.IgnoreQueryFilters().Where(c => c.Code.StartsWith("CUS-")).Select(c => c.Code).ToListAsync(), "CUS-"));
        await SeedOneAsync("Supplier", true, "SUP-", NumberingResetPeriod.None, 4,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Suppliers.IgnoreQueryFilters().Where(s => s.Code.StartsWith("SUP-")).Select(s => s.Code).ToListAsync(), "SUP-"));
        await SeedOneAsync("Category", true, "CAT-", NumberingResetPeriod.None, 3,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Categories.IgnoreQueryFilters().Where(c => c.Code.StartsWith("CAT-")).Select(c => c.Code).ToListAsync(), "CAT-"));
        await SeedOneAsync("Unit", true, "UOM-", NumberingResetPeriod.None, 3,
            countAlreadyIssuedAsync: async () => MaxCodeNumber(await db.Units.IgnoreQueryFilters().Where(u => u.Code.StartsWith("UOM-")).Select(u => u.Code).ToListAsync(), "UOM-"));

        // Monthly sequences count only the current month's numbers. Invoices from earlier months
        // do not raise the counter, because the sequence resets each month.
        await SeedOneAsync("SalesInvoice", true, "INV-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.SalesInvoices.CountAsync(s => s.InvoiceNo.StartsWith($"INV-{monthKey}-")));
        await SeedOneAsync("PurchaseInvoice", true, "PI-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.PurchaseInvoices.CountAsync(p => p.InvoiceNo.StartsWith($"PI-{monthKey}-")));
        await SeedOneAsync("PurchaseOrder", true, "PO-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.PurchaseOrders.CountAsync(o => o.PoNo.StartsWith($"PO-{monthKey}-")));
        await SeedOneAsync("PurchaseReturn", true, "PRN-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.PurchaseReturns.CountAsync(r => r.ReturnNo.StartsWith($"PRN-{monthKey}-")));
        await SeedOneAsync("SalesReturn", true, "RTN-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.SalesReturns.CountAsync(r => r.ReturnNo.StartsWith($"RTN-{monthKey}-")));
        await SeedOneAsync("StockAdjustment", true, "ADJ-", NumberingResetPeriod.Monthly, 5,
            countAlreadyIssuedAsync: () => db.StockAdjustments.CountAsync(a => a.AdjustmentNo.StartsWith($"ADJ-{monthKey}-")));
        await SeedOneAsync("StockCount", true, "SC-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.StockCounts.CountAsync(c => c.CountNo.StartsWith($"SC-{monthKey}-")));
        await SeedOneAsync("StockTransfer", true, "ST-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.StockTransfers.CountAsync(t => t.TransferNo.StartsWith($"ST-{monthKey}-")));
        await SeedOneAsync("ProductionOrder", true, "PROD-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.ProductionOrders.CountAsync(o => o.OrderNo.StartsWith($"PROD-{monthKey}-")));
        await SeedOneAsync("RestaurantOrder", true, "DIN-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.RestaurantOrders.CountAsync(o => o.OrderNo.StartsWith($"DIN-{monthKey}-")));
        // Manual journal vouchers are counted by VoucherType rather than by a prefix, so every
        // manual voucher in the database counts toward the running number.
        await SeedOneAsync("JournalVoucher", true, "JV-MAN-", NumberingResetPeriod.None, 5,
            countAlreadyIssuedAsync: () => db.JournalEntries.CountAsync(j => j.VoucherType == VoucherType.Manual));
        await SeedOneAsync("CustomerPaymentReceipt", true, "CRV-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.CustomerPayments.CountAsync(p => p.ReceiptNo.StartsWith($"CRV-{monthKey}-")));
        await SeedOneAsync("SupplierPaymentVoucher", true, "SPV-", NumberingResetPeriod.Monthly, 4,
            countAlreadyIssuedAsync: () => db.SupplierPayments.CountAsync(p => p.ReceiptNo.StartsWith($"SPV-{monthKey}-")));
    }
}
