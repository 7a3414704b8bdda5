/*
 * Adds an optional depot link to delivery run settings and delivery trips for SQLite, where each
 * link is a nullable DepotId pointing at Warehouses.Id. Up adds both columns, then indexes them,
 * then adds the foreign keys. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class MultiDepotTrips : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and need no default value or backfill before the
            // migration runs.
            migrationBuilder.AddColumn<long>(
                name: "DepotId",
                table: "DeliveryRunSettings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "DepotId",
                table: "DeliveryTrip",
                type: "INTEGER",
                nullable: true);

            // Unique, so at most one settings row can exist per depot; SQLite treats NULLs as
            // distinct, so any number of rows with no depot are still allowed.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryRunSettings_DepotId",
                table: "DeliveryRunSettings",
                column: "DepotId",
                unique: true);

            // DepotId leads this index, so it serves lookups by depot alone as well as by depot
            // and trip date.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryTrip_DepotId_TripDate",
                table: "DeliveryTrip",
                columns: new[] { "DepotId", "TripDate" });

            // Restrict makes deleting a warehouse fail while any settings row or trip still
            // references it, instead of removing or nulling those rows.
            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryRunSettings_Warehouses_DepotId",
                table: "DeliveryRunSettings",
                column: "DepotId",
                principalTable: "Warehouses",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryTrip_Warehouses_DepotId",
                table: "DeliveryTrip",
                column: "DepotId",
                principalTable: "Warehouses",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraints and indexes are dropped before the columns they depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryRunSettings_Warehouses_DepotId",
                table: "DeliveryRunSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryTrip_Warehouses_DepotId",
                table: "DeliveryTrip");

            migrationBuilder.DropIndex(
                name: "IX_DeliveryRunSettings_DepotId",
                table: "DeliveryRunSettings");

            migrationBuilder.DropIndex(
                name: "IX_DeliveryTrip_DepotId_TripDate",
                table: "DeliveryTrip");

            migrationBuilder.DropColumn(
                name: "DepotId",
                table: "DeliveryRunSettings");

            migrationBuilder.DropColumn(
                name: "DepotId",
                table: "DeliveryTrip");
        }
    }
}
