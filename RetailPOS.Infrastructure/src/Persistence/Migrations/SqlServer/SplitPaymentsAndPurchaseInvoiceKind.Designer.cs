using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class SplitPaymentsAndPurchaseInvoiceKind : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "PurchaseInvoicePayments");
            migrationBuilder.DropTable(name: "SalesInvoicePayments");
            migrationBuilder.DropColumn(name: "IsB2B", table: "PurchaseInvoices");
        }
    }
}
