/*
 * Undoes the HistoricalRecords migration on SQLite by dropping five historical tables; EF Core
 * runs Down when the database is migrated back to before this migration.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class HistoricalRecords : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Ledger entries are dropped first, ahead of every invoice table.
            migrationBuilder.DropTable(
                name: "HistoricalLedgerEntries");

            migrationBuilder.DropTable(
                name: "HistoricalPurchaseInvoiceLines");

            migrationBuilder.DropTable(
                name: "HistoricalSalesInvoiceLines");

            // Invoice header tables are dropped only after both line tables are gone.
            migrationBuilder.DropTable(
                name: "HistoricalPurchaseInvoices");

            migrationBuilder.DropTable(
                name: "HistoricalSalesInvoices");
        }
    }
}
