/*
 * Reverts this migration on SQL Server by removing three tables, one index on Products, and
 * several columns from SalesInvoiceLines, ProductUnitPrices and Products. Data held in those
 * tables and columns is lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

/// <inheritdoc />
[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261126124310_ProductUnitsPhase1")]
public partial class ProductUnitsPhase1 : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a whole table also removes its own indexes and constraints, so no separate
        // drops are needed for them.
        migrationBuilder.DropTable(
            name: "ProductUnits");

        migrationBuilder.DropTable(
            name: "SalesSchemes");

        migrationBuilder.DropTable(
            name: "StockPackBreaks");

        // This index must go before VariantOfProductId is dropped, because SQL Server refuses to
        // drop a column that an index still uses.
        migrationBuilder.DropIndex(
            name: "IX_Products_VariantOfProductId",
            table: "Products");

        // These four invoice-line columns hold bonus, scheme and tare values.
        migrationBuilder.DropColumn(
            name: "BonusQty",
            table: "SalesInvoiceLines");

        migrationBuilder.DropColumn(
            name: "BonusUnitId",
            table: "SalesInvoiceLines");

        migrationBuilder.DropColumn(
            name: "SalesSchemeId",
            table: "SalesInvoiceLines");

        migrationBuilder.DropColumn(
            name: "TareQty",
            table: "SalesInvoiceLines");

        // Only these two price columns are removed. ProductUnitPrices itself stays.
        migrationBuilder.DropColumn(
            name: "SpecialPrice",
            table: "ProductUnitPrices");

        migrationBuilder.DropColumn(
            name: "WholesalePrice",
            table: "ProductUnitPrices");

        migrationBuilder.DropColumn(
            name: "SoldByWeight",
            table: "Products");

        migrationBuilder.DropColumn(
            name: "TareWeight",
            table: "Products");

        migrationBuilder.DropColumn(
            name: "VariantLabel",
            table: "Products");

        // This drop is safe only because the index on it was removed above.
        migrationBuilder.DropColumn(
            name: "VariantOfProductId",
            table: "Products");
    }
}
