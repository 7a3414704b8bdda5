/*
 * Reverses this migration's schema changes by dropping three catering tables when the database is
 * rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class CateringPhase2 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables also deletes their rows, so a rollback discards stored
            // charges, ingredient issues and payments.
            migrationBuilder.DropTable(
                name: "CateringEventCharges");

            migrationBuilder.DropTable(
                name: "CateringIngredientIssues");

            migrationBuilder.DropTable(
                name: "CateringPayments");
        }
    }
}
