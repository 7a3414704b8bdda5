/*
 * Undoes a schema change for the SQLite context: Down drops the FuelCoupons table, removes four
 * columns from NozzleCreditSales, a prepaid flag from Customers and a weekly liter limit from
 * CreditVehicles, and discards the data they hold.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence.Contexts;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261119095931_PumpRoutineD")]
    public partial class PumpRoutineD : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the coupon table with all its rows, and nothing copies them elsewhere first.
            migrationBuilder.DropTable(
                name: "FuelCoupons");

            // Each of these four calls removes one NozzleCreditSales column, so coupon codes,
            // odometer readings and stored file paths on existing sales are lost.
            migrationBuilder.DropColumn(
                name: "CouponCode",
                table: "NozzleCreditSales");

            migrationBuilder.DropColumn(
                name: "OdometerKm",
                table: "NozzleCreditSales");

            migrationBuilder.DropColumn(
                name: "PhotoPath",
                table: "NozzleCreditSales");

            migrationBuilder.DropColumn(
                name: "SignaturePath",
                table: "NozzleCreditSales");

            migrationBuilder.DropColumn(
                name: "PrepaidOnly",
                table: "Customers");

            // Only the weekly limit values go, and the other CreditVehicles columns keep their
            // data.
            migrationBuilder.DropColumn(
                name: "WeeklyLimitLiters",
                table: "CreditVehicles");
        }
    }
}
