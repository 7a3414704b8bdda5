/*
 * Adds to TankReceipts a required CostPending bit flag, a nullable SupplierInvoiceNo of up to 50
 * characters, and an index on the flag. Down removes all three, dropping the index before its
 * column.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class PumpReceiptCostPending : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills rows that already exist, since a non-nullable column
            // cannot be added to a populated table without one.
            migrationBuilder.AddColumn<bool>(
                name: "CostPending",
                table: "TankReceipts",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SupplierInvoiceNo",
                table: "TankReceipts",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TankReceipts_CostPending",
                table: "TankReceipts",
                column: "CostPending");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a column that an index still references, so the index
            // goes first.
            migrationBuilder.DropIndex(
                name: "IX_TankReceipts_CostPending",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "CostPending",
                table: "TankReceipts");

            // Any stored invoice numbers are lost here.
            migrationBuilder.DropColumn(
                name: "SupplierInvoiceNo",
                table: "TankReceipts");
        }
    }
}
