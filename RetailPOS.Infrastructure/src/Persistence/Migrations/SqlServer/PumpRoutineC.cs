/*
 * Adds two nullable columns to the SQL Server FleetRates table when applied, and drops them again
 * when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261119094925_PumpRoutineC")]
    public partial class PumpRoutineC : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get NULL and need no default; this
            // migration declares no foreign key or index on it.
            migrationBuilder.AddColumn<int>(
                name: "CreditVehicleId",
                table: "FleetRates",
                type: "int",
                nullable: true);

            // decimal(18,4) stores four decimal places, so a value such as 1.2345 per liter is
            // kept exactly.
            migrationBuilder.AddColumn<decimal>(
                name: "FixedPricePerLiter",
                table: "FleetRates",
                type: "decimal(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns, so any values written to them are lost.
            migrationBuilder.DropColumn(
                name: "CreditVehicleId",
                table: "FleetRates");

            migrationBuilder.DropColumn(
                name: "FixedPricePerLiter",
                table: "FleetRates");
        }
    }
}
