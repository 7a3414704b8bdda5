/*
 * Reverts the report studio schema change by dropping the design and design-version tables and
 * removing the two extra name columns from Products.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class ReportStudio : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ReportStudioDesignVersions");

            migrationBuilder.DropTable(
                name: "ReportStudioDesigns");

            // Dropping these columns deletes every value stored in them, so rolling back this
            // migration loses that product data.
            migrationBuilder.DropColumn(
                name: "NameArabic",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "NameUrdu",
                table: "Products");
        }
    }
}
