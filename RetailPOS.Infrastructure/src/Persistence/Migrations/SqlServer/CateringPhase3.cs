/*
 * Replaces the plain BranchId index on DeliveryVehicles with a unique index on BranchId plus
 * LicensePlate, so each plate can appear at most once per branch; Down restores the plain index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261125131442_CateringPhase3")]
    public partial class CateringPhase3 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The composite index leads with BranchId, so lookups by branch alone can still use it
            // after this drop.
            migrationBuilder.DropIndex(
                name: "IX_DeliveryVehicles_BranchId",
                table: "DeliveryVehicles");

            // Building the index fails if any branch already holds two vehicles with the same
            // plate.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryVehicles_BranchId_LicensePlate",
                table: "DeliveryVehicles",
                columns: new[] { "BranchId", "LicensePlate" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up in reverse order, so duplicate plates within a branch become allowed
            // again.
            migrationBuilder.DropIndex(
                name: "IX_DeliveryVehicles_BranchId_LicensePlate",
                table: "DeliveryVehicles");

            migrationBuilder.CreateIndex(
                name: "IX_DeliveryVehicles_BranchId",
                table: "DeliveryVehicles",
                column: "BranchId");
        }
    }
}
