using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class CateringPhase3 : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "CateringChecklistItems");
            migrationBuilder.DropTable(name: "CateringEventCosts");
            migrationBuilder.DropTable(name: "CateringEventStaff");
            migrationBuilder.DropTable(name: "CateringEventVehicles");
            migrationBuilder.DropTable(name: "CateringItemIssues");
            migrationBuilder.DropTable(name: "CateringWagePayments");
            migrationBuilder.DropTable(name: "CateringVehicles");
            migrationBuilder.DropTable(name: "CateringHireItems");
            migrationBuilder.DropTable(name: "CateringStaff");
        }
    }
}
