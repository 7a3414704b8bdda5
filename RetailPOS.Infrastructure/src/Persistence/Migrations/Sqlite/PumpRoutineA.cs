/*
 * Reverts a schema change on the Sqlite database by removing the PumpDayApprovals and
 * ShiftHandovers tables, then stripping added columns from Users, ShiftSessions and
 * NozzleShiftReadings.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PumpRoutineA : Migration
    {
        /// <summary>
        /// Runs when this migration is rolled back; any data held in the dropped tables and columns
        /// is lost, not kept elsewhere.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PumpDayApprovals");

            migrationBuilder.DropTable(
                name: "ShiftHandovers");

            migrationBuilder.DropColumn(
                name: "QuickPinHash",
                table: "Users");

            // ShiftSessions loses three columns, each removed by its own call.
            migrationBuilder.DropColumn(
                name: "CashCountDetail",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "CashLeftInDrawer",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenChecklist",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "PhotoPath",
                table: "NozzleShiftReadings");
        }
    }
}
