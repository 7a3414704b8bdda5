/*
 * Extends the SQLite schema for restaurant orders with four columns: two optional text fields and
 * two required decimal amounts. Up adds them and Down removes the same four, so rolling back
 * discards whatever values were stored in them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class RestaurantOrderExtras : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist get NULL; SQLite itself does not enforce the
            // 120-character limit.
            migrationBuilder.AddColumn<string>(
                name: "CustomerName",
                table: "RestaurantOrders",
                type: "TEXT",
                maxLength: 120,
                nullable: true);

            // The decimal is stored as TEXT here, and the default of 0 gives every existing row a
            // value, which a non-nullable column requires.
            migrationBuilder.AddColumn<decimal>(
                name: "DeliveryCharge",
                table: "RestaurantOrders",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "RiderName",
                table: "RestaurantOrders",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            // Precision 5 with scale 2 allows values up to 999.99, for example 12.50.
            migrationBuilder.AddColumn<decimal>(
                name: "ServiceChargePct",
                table: "RestaurantOrders",
                type: "TEXT",
                precision: 5,
                scale: 2,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CustomerName",
                table: "RestaurantOrders");

            migrationBuilder.DropColumn(
                name: "DeliveryCharge",
                table: "RestaurantOrders");

            migrationBuilder.DropColumn(
                name: "RiderName",
                table: "RestaurantOrders");

            migrationBuilder.DropColumn(
                name: "ServiceChargePct",
                table: "RestaurantOrders");
        }
    }
}
