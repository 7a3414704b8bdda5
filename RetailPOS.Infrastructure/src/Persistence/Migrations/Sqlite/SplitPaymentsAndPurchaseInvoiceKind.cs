/*
 * Reverts the schema for split invoice payments and purchase invoice kind by dropping both payment
 * tables and removing the IsB2B flag from purchase invoices.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class SplitPaymentsAndPurchaseInvoiceKind : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any payment rows stored here are discarded.
            migrationBuilder.DropTable(
                name: "PurchaseInvoicePayments");

            migrationBuilder.DropTable(
                name: "SalesInvoicePayments");

            // Any stored IsB2B values are lost.
            migrationBuilder.DropColumn(
                name: "IsB2B",
                table: "PurchaseInvoices");
        }
    }
}
