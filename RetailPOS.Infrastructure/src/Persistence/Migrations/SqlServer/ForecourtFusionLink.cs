/*
 * Reverses the forecourt link schema change by dropping the FusionSales and FusionTotalReadings
 * tables and the two Fusion number columns on Nozzles.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class ForecourtFusionLink : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FusionSales");

            migrationBuilder.DropTable(
                name: "FusionTotalReadings");

            // Dropping these columns loses any pump and nozzle numbers stored in them, because
            // this method does not copy them elsewhere.
            migrationBuilder.DropColumn(
                name: "FusionNozzleNo",
                table: "Nozzles");

            migrationBuilder.DropColumn(
                name: "FusionPumpNo",
                table: "Nozzles");
        }
    }
}
