/*
 * Entity Framework Core migration that adds three freight columns to TankReceipts and a nullable
 * TagCode column to CreditVehicles, with Down dropping the same four columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class PumpGapsK : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing receipts are filled with 0; SQLite has no
            // decimal type, so the value is stored as TEXT with precision 18 and scale 4.
            migrationBuilder.AddColumn<decimal>(
                name: "FreightAmount",
                table: "TankReceipts",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing receipts get true, stored as INTEGER 1, so older rows count as freight
            // carried on the supplier bill.
            migrationBuilder.AddColumn<bool>(
                name: "FreightOnSupplierBill",
                table: "TankReceipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Nullable, so existing rows get NULL; SQLite does not enforce the 100-character
            // length on TEXT.
            migrationBuilder.AddColumn<string>(
                name: "FreightPaidTo",
                table: "TankReceipts",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TagCode",
                table: "CreditVehicles",
                type: "TEXT",
                maxLength: 50,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and reapplying Up refills only the defaults.
            migrationBuilder.DropColumn(
                name: "FreightAmount",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "FreightOnSupplierBill",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "FreightPaidTo",
                table: "TankReceipts");

            migrationBuilder.DropColumn(
                name: "TagCode",
                table: "CreditVehicles");
        }
    }
}
