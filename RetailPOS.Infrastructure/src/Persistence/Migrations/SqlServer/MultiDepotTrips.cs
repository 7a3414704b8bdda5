/*
 * Reverses the multi-depot trip schema change by unlinking FuelTripLoads from FuelTripPurchases,
 * dropping that table, then removing the link's index and column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

public partial class MultiDepotTrips : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint must go first, because SQL Server will not drop FuelTripPurchases while a
        // foreign key still references it.
        migrationBuilder.DropForeignKey(
            name: "FK_FuelTripLoads_FuelTripPurchases_FuelTripPurchaseId",
            table: "FuelTripLoads");

        migrationBuilder.DropTable(
            name: "FuelTripPurchases");

        // SQL Server will not drop a column that an index covers, so the index is dropped before
        // the column.
        migrationBuilder.DropIndex(
            name: "IX_FuelTripLoads_FuelTripPurchaseId",
            table: "FuelTripLoads");

        migrationBuilder.DropColumn(
            name: "FuelTripPurchaseId",
            table: "FuelTripLoads");
    }
}
