/*
 * Reverses the PharmacyUpgrade schema change on SQL Server by removing four foreign keys, six
 * tables, five indexes and added columns on five existing tables. The steps run in dependency
 * order: constraints first, then tables, then indexes, then columns. SQL Server rejects dropping a
 * table still referenced by a foreign key, or a column an index still covers. Data in the dropped
 * tables and columns is lost when this runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261118130614_PharmacyUpgrade")]
    public partial class PharmacyUpgrade : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These foreign keys are removed first. The one pointing at DrugGenerics must be gone
            // before that table can be dropped, and each must be gone before its column and index
            // can be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_Prescriptions_ClinicDoctors_DoctorId",
                table: "Prescriptions");

            migrationBuilder.DropForeignKey(
                name: "FK_Prescriptions_ClinicPatients_PatientId",
                table: "Prescriptions");

            migrationBuilder.DropForeignKey(
                name: "FK_Products_DrugGenerics_DrugGenericId",
                table: "Products");

            migrationBuilder.DropForeignKey(
                name: "FK_StockAdjustmentLines_ProductBatches_ProductBatchId",
                table: "StockAdjustmentLines");

            // DrugGenerics can only be dropped here because the Products foreign key referencing
            // it was removed above.
            migrationBuilder.DropTable(
                name: "DrugGenerics");

            migrationBuilder.DropTable(
                name: "FridgeTemperatureLogs");

            migrationBuilder.DropTable(
                name: "PharmacyPanels");

            migrationBuilder.DropTable(
                name: "PharmacySaleDetails");

            migrationBuilder.DropTable(
                name: "ProductUnitPrices");

            migrationBuilder.DropTable(
                name: "ShortageBookEntries");

            // Each of these indexes covers a column removed further down, so the indexes are
            // dropped first.
            migrationBuilder.DropIndex(
                name: "IX_StockAdjustmentLines_ProductBatchId",
                table: "StockAdjustmentLines");

            migrationBuilder.DropIndex(
                name: "IX_Products_DrugGenericId",
                table: "Products");

            migrationBuilder.DropIndex(
                name: "IX_Prescriptions_DoctorId",
                table: "Prescriptions");

            migrationBuilder.DropIndex(
                name: "IX_Prescriptions_NextRefillDue",
                table: "Prescriptions");

            migrationBuilder.DropIndex(
                name: "IX_Prescriptions_PatientId",
                table: "Prescriptions");

            // Columns come last, once no key or index depends on them. Rows keep their other
            // values, but the contents of each dropped column are discarded.
            migrationBuilder.DropColumn(
                name: "ProductBatchId",
                table: "StockAdjustmentLines");

            migrationBuilder.DropColumn(
                name: "BonusQty",
                table: "PurchaseInvoiceLines");

            migrationBuilder.DropColumn(
                name: "DiscountPct2",
                table: "PurchaseInvoiceLines");

            // MaxRetailPrice exists separately on PurchaseInvoiceLines, Products and
            // ProductBatches, so each table needs its own drop.
            migrationBuilder.DropColumn(
                name: "MaxRetailPrice",
                table: "PurchaseInvoiceLines");

            migrationBuilder.DropColumn(
                name: "CounsellingNotes",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "DefaultDosage",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "DrugGenericId",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "MaxRetailPrice",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "RackLocation",
                table: "Products");

            migrationBuilder.DropColumn(
                name: "MaxRetailPrice",
                table: "ProductBatches");

            // DoctorId and PatientId can be dropped now only because their foreign keys and
            // indexes were removed earlier in this method.
            migrationBuilder.DropColumn(
                name: "DoctorId",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "LastReminderSentAt",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "NextRefillDue",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "PatientId",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "RefillIntervalDays",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "RefillsAllowed",
                table: "Prescriptions");

            migrationBuilder.DropColumn(
                name: "RefillsUsed",
                table: "Prescriptions");
        }
    }
}
