/*
 * Reverses a schema change for tank control by removing the TankVariancePostings table, the
 * WaterAlertMm column on Tanks, and seven delivery-detail columns on TankReceipts; rolling back
 * this way discards any data those columns and that table hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

public partial class PumpTankControl : Migration
{
    /// <summary>
    /// Entity Framework Core runs this when the database is migrated back past this migration.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "TankVariancePostings");

        // Tanks loses only this one column here; all the other dropped columns belong to
        // TankReceipts.
        migrationBuilder.DropColumn(
            name: "WaterAlertMm",
            table: "Tanks");

        migrationBuilder.DropColumn(
            name: "DriverName",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "InvoiceDensity",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "ObservedDensity",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "SealNumbers",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "SealsIntact",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "ShortClaimPurchaseReturnId",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "TankLorryNo",
            table: "TankReceipts");

        migrationBuilder.DropColumn(
            name: "TemperatureC",
            table: "TankReceipts");
    }
}
