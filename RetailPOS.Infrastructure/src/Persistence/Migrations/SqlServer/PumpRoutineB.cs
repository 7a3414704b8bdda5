/*
 * Rolls the SQL Server schema back for this migration by dropping the StationRegisterEntries table
 * and the UnloadChecklist column of TankReceipts.
 */
#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SqlServerRetailPosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261119093513_PumpRoutineB")]
    public partial class PumpRoutineB : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Any rows stored in this table are lost on rollback.
            migrationBuilder.DropTable(
                name: "StationRegisterEntries");

            // Receipt rows remain, but their checklist values are discarded.
            migrationBuilder.DropColumn(
                name: "UnloadChecklist",
                table: "TankReceipts");
        }
    }
}
