/*
 * Rolls the schema back by removing the FuelCounterSales table and four nozzle columns for
 * calibration, meter rollover and stamping, so applying this reverse step deletes the data those
 * structures held.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261029184405_PumpDailyOperations")]
    public partial class PumpDailyOperations : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every row it holds, so the recorded counter sales are
            // lost.
            migrationBuilder.DropTable(
                name: "FuelCounterSales");

            // Each of these four column drops also deletes that column's stored values for every
            // nozzle row.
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
