/*
 * Rolls back the fuel-distribution schema: Down drops the six fuel tables one at a time, starting
 * with trip adjustments and loads and ending with Tankers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <summary>
    /// Fuel distribution:
    /// the six fuel-distribution tables (Tankers, TankerCompartments, FuelDeliveries,
    /// FuelTrips, FuelTripLoads, FuelTripAdjustments).
    /// </summary>
    public partial class FuelDistribution : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The trip detail tables are dropped before FuelTrips, and TankerCompartments before
            // Tankers.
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

            // Tankers is dropped last, after the other five tables.
            migrationBuilder.DropTable(
                name: "Tankers");
        }
    }
}
