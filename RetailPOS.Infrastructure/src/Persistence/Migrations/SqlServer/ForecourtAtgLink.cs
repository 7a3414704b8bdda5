/*
 * Rolls back the schema on SQL Server by dropping the AtgAlarms, AtgDeliveries and AtgTankReadings
 * tables, then the AtgTankNumber column of Tanks.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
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

            // Their rows and each tank's stored number are discarded, not kept.
            migrationBuilder.DropColumn(
                name: "AtgTankNumber",
                table: "Tanks");
        }
    }
}
