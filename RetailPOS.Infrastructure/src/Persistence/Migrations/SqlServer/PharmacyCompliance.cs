/*
 * Rolls back a schema change by dropping three tables and two columns, and any data stored in them
 * is lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class PharmacyCompliance : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DrugInteractions");

            migrationBuilder.DropTable(
                name: "PackSerials");

            migrationBuilder.DropTable(
                name: "TrackTraceEvents");

            // Only these columns are removed, so Products and PharmacySaleDetails keep their
            // remaining columns and rows.
            migrationBuilder.DropColumn(
                name: "RegistrationNo",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "ExternalRxRef",
                table: "PharmacySaleDetails");
        }
    }
}
