/*
 * Reverts the second catering schema step on SQLite by dropping the event charge, ingredient issue
 * and payment tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class CateringPhase2 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes its rows, so rolling back discards every recorded
            // charge, issue and payment.
            migrationBuilder.DropTable(
                name: "CateringEventCharges");

            migrationBuilder.DropTable(
                name: "CateringIngredientIssues");

            migrationBuilder.DropTable(
                name: "CateringPayments");
        }
    }
}
