/*
 * Rolling back this migration removes the clinic lab schema by dropping six lab tables in a fixed
 * sequence.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class ClinicPhase2Lab : Migration
    {
        /// <summary>
        /// Each DropTable call deletes the table together with all its rows, so lab data is lost on
        /// rollback and does not return if the migration is applied again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("LabOrderItems");
            migrationBuilder.DropTable("LabPanelTests");
            migrationBuilder.DropTable("LabTestRanges");
            migrationBuilder.DropTable("LabOrders");
            migrationBuilder.DropTable("LabPanels");
            migrationBuilder.DropTable("LabTests");
        }
    }
}
