/*
 * Reverses a schema change by dropping the FuelCoupons table, four columns from NozzleCreditSales,
 * and one column each from Customers and CreditVehicles.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

public partial class PumpRoutineD : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Running this rollback permanently discards any data stored in the dropped table and
        // columns.
        migrationBuilder.DropTable(name: "FuelCoupons");

        migrationBuilder.DropColumn(name: "CouponCode", table: "NozzleCreditSales");
        migrationBuilder.DropColumn(name: "OdometerKm", table: "NozzleCreditSales");
        migrationBuilder.DropColumn(name: "PhotoPath", table: "NozzleCreditSales");
        migrationBuilder.DropColumn(name: "SignaturePath", table: "NozzleCreditSales");

        migrationBuilder.DropColumn(name: "PrepaidOnly", table: "Customers");

        migrationBuilder.DropColumn(name: "WeeklyLimitLiters", table: "CreditVehicles");
    }
}
