using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class HistoricalRecords : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "HistoricalLedgerEntries");

            migrationBuilder.DropTable(
                name: "HistoricalPurchaseInvoiceLines");

            migrationBuilder.DropTable(
                name: "HistoricalSalesInvoiceLines");

            migrationBuilder.DropTable(
                name: "HistoricalPurchaseInvoices");

            migrationBuilder.DropTable(
                name: "HistoricalSalesInvoices");
        }
    }
}
