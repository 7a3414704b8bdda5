/*
 * An Entity Framework Core migration for SQL Server that brings the Pumps table to a known shape,
 * whatever state earlier schema changes left it in. Up first adds seven columns, each only if
 * sys.columns shows it is missing. It then takes eight columns that may already exist, fills their
 * NULLs with a fixed value and makes them NOT NULL. Every step is a separate raw SQL batch guarded
 * by an existence check, so a rerun skips work already done. Down is empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261119063325_PumpRoutineA")]
    public partial class PumpRoutineA : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The IF NOT EXISTS guard on sys.columns makes the add a no-op when InUse is already
            // there, so a database that has the column does not fail with a duplicate column
            // error. DEFAULT 0 gives existing rows a value, which lets the column be NOT NULL from
            // the start.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'InUse') " +
                "ALTER TABLE [Pumps] " +
                "ADD [InUse] bit NOT NULL DEFAULT 0");

            // Added as nullable with no default, so existing pumps get NULL here.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'InUseBy') " +
                "ALTER TABLE [Pumps] " +
                "ADD [InUseBy] nvarchar(50) NULL");

            // Nullable datetime2, so rows that existed before this migration keep NULL.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'InUseSince') " +
                "ALTER TABLE [Pumps] " +
                "ADD [InUseSince] datetime2 NULL");

            // Like InUse, the DEFAULT 0 is what allows a NOT NULL decimal to be added to a table
            // that already has rows; each of those rows starts at 0.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'ScannedSales') " +
                "ALTER TABLE [Pumps] " +
                "ADD [ScannedSales] decimal(18,4) NOT NULL DEFAULT 0");

            // Same pattern as ScannedSales: existing rows start at 0.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'AccumulatedSales') " +
                "ALTER TABLE [Pumps] " +
                "ADD [AccumulatedSales] decimal(18,4) NOT NULL DEFAULT 0");

            // Existing pumps start with this flag at 0 (false).
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'HasPendingZatca') " +
                "ALTER TABLE [Pumps] " +
                "ADD [HasPendingZatca] bit NOT NULL DEFAULT 0");

            // Nullable, so no default is needed for existing rows.
            migrationBuilder.Sql(
                "IF NOT EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'Notes') " +
                "ALTER TABLE [Pumps] " +
                "ADD [Notes] nvarchar(200) NULL");

            // The UPDATE must run before the ALTER COLUMN, because SQL Server rejects changing a
            // column to NOT NULL while any row still holds NULL. For example, a pump whose
            // FuelDecimals is NULL is set to 2 first, and then the column can become a non-null
            // int. The IF EXISTS guard skips both steps when the column is absent.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'FuelDecimals') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [FuelDecimals] = 2 WHERE [FuelDecimals] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [FuelDecimals] int NOT NULL; " +
                "END");

            // NULL prices become 0 before the column is made non-null decimal(18,4).
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'FuelPricePerLiter') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [FuelPricePerLiter] = 0 WHERE [FuelPricePerLiter] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [FuelPricePerLiter] decimal(18,4) NOT NULL; " +
                "END");

            // Same backfill-then-tighten order, with 0 as the fill value.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'StartingMeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [StartingMeterReading] = 0 WHERE [StartingMeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [StartingMeterReading] decimal(18,4) NOT NULL; " +
                "END");

            // A NULL last reading becomes 0 before the NOT NULL change.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'LastMeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [LastMeterReading] = 0 WHERE [LastMeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [LastMeterReading] decimal(18,4) NOT NULL; " +
                "END");

            // Same pattern, filling NULLs with 0.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'PreviousMeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [PreviousMeterReading] = 0 WHERE [PreviousMeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [PreviousMeterReading] decimal(18,4) NOT NULL; " +
                "END");

            // Same pattern, filling NULLs with 0.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'OpeningMeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [OpeningMeterReading] = 0 WHERE [OpeningMeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [OpeningMeterReading] decimal(18,4) NOT NULL; " +
                "END");

            // Same pattern, filling NULLs with 0.
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'ClosingMeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [ClosingMeterReading] = 0 WHERE [ClosingMeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [ClosingMeterReading] decimal(18,4) NOT NULL; " +
                "END");

            // Last of the meter reading columns: NULL becomes 0, then the column becomes NOT NULL
            // decimal(18,4).
            migrationBuilder.Sql(
                "IF EXISTS (SELECT * FROM sys.columns " +
                "WHERE object_id = OBJECT_ID('Pumps') AND name = 'MeterReading') " +
                "BEGIN " +
                "  UPDATE [Pumps] SET [MeterReading] = 0 WHERE [MeterReading] IS NULL; " +
                "  ALTER TABLE [Pumps] ALTER COLUMN [MeterReading] decimal(18,4) NOT NULL; " +
                "END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
