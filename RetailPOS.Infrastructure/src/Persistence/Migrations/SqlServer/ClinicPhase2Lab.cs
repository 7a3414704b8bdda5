/*
 * Drops six lab tables when EF Core reverts this migration, one after another in the listed order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class ClinicPhase2Lab : Migration
    {
            /// <summary>
            /// Runs on rollback; dropping these tables also deletes every row they hold, so
            /// reverting this migration cannot keep the lab data.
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
