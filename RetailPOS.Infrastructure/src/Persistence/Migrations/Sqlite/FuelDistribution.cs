/*
 * Undoes the fuel distribution schema: Down drops six tables in a fixed sequence, ending with
 * FuelTrips and Tankers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public partial class FuelDistribution : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Trip adjustments and trip loads are dropped first, before the FuelTrips table whose
            // name they share.
            migrationBuilder.DropTable(
                name: "FuelTripAdjustments");

            migrationBuilder.DropTable(
                name: "FuelTripLoads");

            migrationBuilder.DropTable(
                name: "FuelDeliveries");

            migrationBuilder.DropTable(
                name: "TankerCompartments");

            migrationBuilder.DropTable(
                name: "FuelTrips");

            // Tankers is dropped last, after TankerCompartments and FuelTrips are already gone.
            migrationBuilder.DropTable(
                name: "Tankers");
        }
    }
}
