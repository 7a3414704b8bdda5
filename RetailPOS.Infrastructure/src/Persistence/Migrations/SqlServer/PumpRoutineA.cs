/*
 * Reverts a schema migration by dropping two tables and removing five columns: one from Users,
 * three from ShiftSessions and one from NozzleShiftReadings; any data stored in them is lost when
 * Down runs.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class PumpRoutineA : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both tables are dropped first, ahead of the column removals.
            migrationBuilder.DropTable(
                name: "PumpDayApprovals");

            migrationBuilder.DropTable(
                name: "ShiftHandovers");

            // Every stored QuickPinHash value is discarded with the column.
            migrationBuilder.DropColumn(
                name: "QuickPinHash",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "CashCountDetail",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "CashLeftInDrawer",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenChecklist",
                table: "ShiftSessions");

            // Removing PhotoPath keeps only the path column, not any files it referred to.
            migrationBuilder.DropColumn(
                name: "PhotoPath",
                table: "NozzleShiftReadings");
        }
    }
}
