/*
 * Rolls back a SQLite schema change through EF Core's migration builder: it drops the
 * TankVariancePostings table, the WaterAlertMm column from Tanks, and eight columns from
 * TankReceipts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable enable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class PumpTankControl : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every row it holds, so rolling back this migration loses
            // that data permanently.
            migrationBuilder.DropTable(
                name: "TankVariancePostings");

            migrationBuilder.DropColumn(
                name: "WaterAlertMm",
                table: "Tanks");

            // Each DropColumn here deletes that column's values for every existing receipt, while
            // the receipt rows and their remaining columns stay in place.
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
}
