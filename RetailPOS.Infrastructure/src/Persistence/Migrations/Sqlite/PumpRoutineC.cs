/*
 * EF Core migration for the SQLite context that adds two nullable columns to FleetRates in Up and
 * drops the same two columns in Down, so applying and then reverting it leaves the table as
 * before.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261119094912_PumpRoutineC")]
    public partial class PumpRoutineC : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in FleetRates take NULL here without needing a default.
            migrationBuilder.AddColumn<int>(
                name: "CreditVehicleId",
                table: "FleetRates",
                type: "INTEGER",
                nullable: true);

            // SQLite has no decimal type, so the value is stored as TEXT, with precision 18 and
            // scale 4.
            migrationBuilder.AddColumn<decimal>(
                name: "FixedPricePerLiter",
                table: "FleetRates",
                type: "TEXT",
                nullable: true,
                precision: 18,
                scale: 4);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "CreditVehicleId",
                table: "FleetRates");

            // Dropped like the first column, so every value in it is lost when the migration is
            // reverted.
            migrationBuilder.DropColumn(
                name: "FixedPricePerLiter",
                table: "FleetRates");
        }
    }
}
