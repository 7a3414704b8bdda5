/*
 * Undoes the multi-depot trip schema by removing the purchases table and the fuel trip loads' link
 * to it, with each step ordered so that nothing still refers to what is being removed.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class MultiDepotTrips : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, because the purchases table cannot be dropped while
            // loads still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_FuelTripLoads_FuelTripPurchases_FuelTripPurchaseId",
                table: "FuelTripLoads");

            migrationBuilder.DropTable(
                name: "FuelTripPurchases");

            // The index is dropped before its column, since the column cannot be removed while an
            // index still uses it.
            migrationBuilder.DropIndex(
                name: "IX_FuelTripLoads_FuelTripPurchaseId",
                table: "FuelTripLoads");

            migrationBuilder.DropColumn(
                name: "FuelTripPurchaseId",
                table: "FuelTripLoads");
        }
    }
}
