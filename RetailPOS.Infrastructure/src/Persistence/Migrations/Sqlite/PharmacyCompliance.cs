/*
 * Rolls the SQLite schema back past this migration by dropping three tables and then removing two
 * columns from existing tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261118135724_PharmacyCompliance")]
    public partial class PharmacyCompliance : Migration
    {
        /// <summary>
        /// Runs when the database is migrated down past this step, and every row in the dropped
        /// tables and columns is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DrugInteractions");

            migrationBuilder.DropTable(
                name: "PackSerials");

            migrationBuilder.DropTable(
                name: "TrackTraceEvents");

            // Dropping these columns leaves the rest of the Products and PharmacySaleDetails data
            // intact.
            migrationBuilder.DropColumn(
                name: "RegistrationNo",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "ExternalRxRef",
                table: "PharmacySaleDetails");
        }
    }
}
