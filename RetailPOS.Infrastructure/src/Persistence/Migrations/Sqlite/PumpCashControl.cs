/*
 * Reverts this migration on SQLite by dropping the attendant cash entry and shift cash movement
 * tables.
 */
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class PumpCashControl : Migration
    {
        /// <summary>
        /// Dropping each table discards all of its rows, so rolling back loses any cash data
        /// recorded in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AttendantCashEntries");

            migrationBuilder.DropTable(
                name: "ShiftCashMovements");
        }
    }
}
