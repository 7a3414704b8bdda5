/*
 * Reverses the CateringPhase1 migration for the SQL Server context by dropping seven catering
 * tables one after another.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261125122532_CateringPhase1")]
    public partial class CateringPhase1 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three dish link tables are dropped first, because any foreign keys they hold
            // into events, packages or dishes would block dropping those tables earlier.
            migrationBuilder.DropTable(
                name: "CateringDishIngredients");

            migrationBuilder.DropTable(
                name: "CateringEventDishes");

            migrationBuilder.DropTable(
                name: "CateringPackageDishes");

            migrationBuilder.DropTable(
                name: "CateringEvents");

            migrationBuilder.DropTable(
                name: "CateringDishes");

            migrationBuilder.DropTable(
                name: "CateringPackages");

            // Venues are dropped last, once every other catering table is gone.
            migrationBuilder.DropTable(
                name: "CateringVenues");
        }
    }
}
