/*
 * Reverts a schema change on SQLite by dropping the StationRegisterEntries table and removing the
 * UnloadChecklist column from TankReceipts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PumpRoutineB : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "StationRegisterEntries");

            // Any data held in UnloadChecklist is lost once the column is dropped.
            migrationBuilder.DropColumn(
                name: "UnloadChecklist",
                table: "TankReceipts");
        }
    }
}
