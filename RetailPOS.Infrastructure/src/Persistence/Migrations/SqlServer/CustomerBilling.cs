/*
 * Undoes the customer billing schema change on SQL Server by dropping the three billing tables and
 * removing the self-referencing parent link from Customers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class CustomerBilling : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because SQL Server will not drop a column that a
            // constraint still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Customers_ParentCustomerId",
                table: "Customers");

            migrationBuilder.DropTable(
                name: "BillingDesignVersions");

            migrationBuilder.DropTable(
                name: "CustomerBills");

            migrationBuilder.DropTable(
                name: "BillingDesigns");

            // The index is dropped before the column for the same reason: SQL Server rejects
            // dropping an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_Customers_ParentCustomerId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "ParentCustomerId",
                table: "Customers");
        }
    }
}
