/*
 * Rolls back this schema change by dropping the FuelOwnUses table and the TestLiters column on
 * NozzleShiftReadings.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class PumpTestLitersOwnUse : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "FuelOwnUses");
            // Dropping the column permanently discards any values already stored in it.
            migrationBuilder.DropColumn(name: "TestLiters", table: "NozzleShiftReadings");
        }
    }
}
