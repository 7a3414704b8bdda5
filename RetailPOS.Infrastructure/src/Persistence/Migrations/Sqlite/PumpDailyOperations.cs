/*
 * Rolls back a Sqlite schema change by dropping the FuelCounterSales table and four stamping,
 * calibration and meter-rollover columns from Nozzles.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PumpDailyOperations : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards all rows it holds, so rollback loses that data.
            migrationBuilder.DropTable(
                name: "FuelCounterSales");

            // On Sqlite, EF Core removes a column by rebuilding the Nozzles table.
            migrationBuilder.DropColumn(
                name: "CalibrationIntervalDays",
                table: "Nozzles");

            migrationBuilder.DropColumn(
                name: "MeterRolloverAt",
                table: "Nozzles");

            migrationBuilder.DropColumn(
                name: "StampingCertificateNo",
                table: "Nozzles");

            migrationBuilder.DropColumn(
                name: "StampingValidUntil",
                table: "Nozzles");
        }
    }
}
