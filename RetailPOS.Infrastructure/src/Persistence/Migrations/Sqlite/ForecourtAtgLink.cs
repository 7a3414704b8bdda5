/*
 * Rolls back the ForecourtAtgLink schema change by dropping the three Atg tables, then removing
 * the AtgTankNumber column from Tanks.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class ForecourtAtgLink : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AtgAlarms");

            migrationBuilder.DropTable(
                name: "AtgDeliveries");

            migrationBuilder.DropTable(
                name: "AtgTankReadings");

            // Runs last, so Tanks loses AtgTankNumber only after all three Atg tables are gone.
            migrationBuilder.DropColumn(
                name: "AtgTankNumber",
                table: "Tanks");
        }
    }
}
