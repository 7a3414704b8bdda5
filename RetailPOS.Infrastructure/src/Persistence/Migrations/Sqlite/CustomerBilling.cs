/*
 * Reverts the CustomerBilling schema change: it removes the Customers self-reference to a parent
 * customer, drops the three billing tables, and finally deletes the index and column that held the
 * parent link.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261026103722_CustomerBilling")]
    public partial class CustomerBilling : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because the index and column it relies on are
            // removed at the end of this method.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Customers_ParentCustomerId",
                table: "Customers");

            migrationBuilder.DropTable(
                name: "BillingDesignVersions");

            migrationBuilder.DropTable(
                name: "CustomerBills");

            migrationBuilder.DropTable(
                name: "BillingDesigns");

            // The index on ParentCustomerId is removed before the column itself is dropped.
            migrationBuilder.DropIndex(
                name: "IX_Customers_ParentCustomerId",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "ParentCustomerId",
                table: "Customers");
        }
    }
}
