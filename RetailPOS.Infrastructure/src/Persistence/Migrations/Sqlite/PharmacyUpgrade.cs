/*
 * Reverts the pharmacy schema upgrade on the SQLite database through Entity Framework Core's
 * migration builder. Down removes the upgrade's pieces in dependency order: foreign keys first,
 * then whole tables, then indexes, then columns. Any data held in the dropped tables and columns
 * is discarded when it runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    public partial class PharmacyUpgrade : Migration
    {
        /// <summary>
        /// Each step is a separate schema operation, and later steps rely on earlier ones: a table
        /// or column cannot go while a foreign key or index still refers to it. Reordering these
        /// calls can make the rollback fail partway through.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the foreign keys comes first because the DrugGenerics table and the
            // DoctorId, PatientId, DrugGenericId and ProductBatchId columns cannot be removed
            // while constraints still reference them.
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

            // Dropping DrugGenerics is safe at this point only because the Products foreign key
            // into it was removed above.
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

            // Each index is dropped before the column it covers, so
            // StockAdjustmentLines.ProductBatchId, Products.DrugGenericId and the four
            // Prescriptions columns below are free to go.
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

            // The ProductBatches table itself stays; only this link column from
            // StockAdjustmentLines is removed.
            migrationBuilder.DropColumn(
                name: "ProductBatchId",
                table: "StockAdjustmentLines");

            migrationBuilder.DropColumn(
                name: "BonusQty",
                table: "PurchaseInvoiceLines");

            migrationBuilder.DropColumn(
                name: "DiscountPct2",
                table: "PurchaseInvoiceLines");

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

            // Only the MaxRetailPrice column is removed from ProductBatches, so existing batch
            // rows keep their other data.
            migrationBuilder.DropColumn(
                name: "MaxRetailPrice",
                table: "ProductBatches");

            // DoctorId and PatientId can be dropped here only because their foreign keys and
            // indexes on Prescriptions were removed earlier.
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
