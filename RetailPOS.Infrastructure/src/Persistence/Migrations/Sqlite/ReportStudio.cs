/*
 * Undoes this schema migration by dropping the two report-design tables and removing the Arabic
 * and Urdu name columns from Products.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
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

            // Dropping these columns permanently deletes any product names stored in them; rolling
            // back does not keep that data.
            migrationBuilder.DropColumn(
                name: "NameArabic",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "NameUrdu",
                table: "Products");
        }
    }
}
