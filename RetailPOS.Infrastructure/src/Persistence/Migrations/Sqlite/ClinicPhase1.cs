/*
 * Rolls back the clinic schema by dropping seven clinic tables in a fixed order, from panel prices
 * and visit lines through to doctors.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class ClinicPhase1 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also discards every row it holds, so rolling back this migration
            // loses all clinic data.
            migrationBuilder.DropTable(
                name: "ClinicServicePanelPrices");

            migrationBuilder.DropTable(
                name: "ClinicVisitLines");

            migrationBuilder.DropTable(
                name: "ClinicServiceItems");

            migrationBuilder.DropTable(
                name: "ClinicVisits");

            migrationBuilder.DropTable(
                name: "ClinicDoctorSettlements");

            migrationBuilder.DropTable(
                name: "ClinicPatients");

            // ClinicDoctors is the last of the seven tables dropped.
            migrationBuilder.DropTable(
                name: "ClinicDoctors");
        }
    }
}
