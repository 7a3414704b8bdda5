/*
 * Adds a non-null CostPending flag and an optional supplier invoice number of up to 50 characters
 * to TankReceipts in SQLite, and indexes the flag; Down removes the index and both columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PumpReceiptCostPending : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get false because a non-null column needs a default; SQLite stores the
            // bool as INTEGER 0 or 1.
            migrationBuilder.AddColumn<bool>(
                name: "CostPending",
                table: "TankReceipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SupplierInvoiceNo",
                table: "TankReceipts",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TankReceipts_CostPending",
                table: "TankReceipts",
                column: "CostPending");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before its column because it depends on CostPending.
            migrationBuilder.DropIndex(
                name: "IX_TankReceipts_CostPending",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "CostPending",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "SupplierInvoiceNo",
                table: "TankReceipts");
        }
    }
}
