using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class ForecourtFusionLink : Migration
    {
        /// <summary>
        /// Rolling back discards every stored controller sale and meter-total reading; nothing is
        /// copied out first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQLite doesn't reliably ALTER TABLE DROP COLUMN (older versions). We only
            // ever drop these tables + add-then-drop two columns. If you really need to
            // roll back on an old SQLite, rebuild the table manually (create new, copy,
            // swap).
            migrationBuilder.DropTable(name: "FusionSales");
            migrationBuilder.DropTable(name: "FusionTotalReadings");
            // Only the two Fusion numbers are removed; other nozzle columns and rows stay.
            migrationBuilder.DropColumn(name: "FusionNozzleNo", table: "Nozzles");
            migrationBuilder.DropColumn(name: "FusionPumpNo", table: "Nozzles");
        }
    }
}
