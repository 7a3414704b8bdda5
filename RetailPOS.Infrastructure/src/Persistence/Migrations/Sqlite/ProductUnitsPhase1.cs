#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class ProductUnitsPhase1 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three whole tables are dropped first, and the rows they hold are lost rather
            // than moved anywhere.
            migrationBuilder.DropTable("ProductUnits");

            migrationBuilder.DropTable("SalesSchemes");

            migrationBuilder.DropTable("StockPackBreaks");

            // The index is removed before VariantOfProductId is dropped below, since SQLite cannot
            // drop a column that an index still uses.
            migrationBuilder.DropIndex("IX_Products_VariantOfProductId", "Products");

            // These four SalesInvoiceLines columns are dropped along with their stored values.
            migrationBuilder.DropColumn("BonusQty", "SalesInvoiceLines");

            migrationBuilder.DropColumn("BonusUnitId", "SalesInvoiceLines");

            migrationBuilder.DropColumn("SalesSchemeId", "SalesInvoiceLines");

            migrationBuilder.DropColumn("TareQty", "SalesInvoiceLines");

            // Both extra price columns are removed from ProductUnitPrices.
            migrationBuilder.DropColumn("SpecialPrice", "ProductUnitPrices");

            migrationBuilder.DropColumn("WholesalePrice", "ProductUnitPrices");

            // The Products columns go last, after the index named for VariantOfProductId is
            // already gone.
            migrationBuilder.DropColumn(
                name: "SoldByWeight",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "TareWeight",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "VariantLabel",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "VariantOfProductId",
                table: "Products");
        }
    }
}
