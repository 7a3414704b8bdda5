/*
 * Rewrites stored setting text in the SQLite settings table, shortening the phrase "New(second)
 * sales invoice" to "New(second) invoice" in five named setting keys. Down is empty, so rolling
 * back leaves the new wording in place.
 */
#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SqliteRetailPosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261206182950_SalesInvoiceNameOnBill")]
    public partial class SalesInvoiceNameOnBill : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The LIKE filter skips rows without the phrase. REPLACE changes every occurrence
            // within a value. Once applied, no row matches any more, so a repeat run changes
            // nothing.
            migrationBuilder.Sql(
                """
                UPDATE SettingsEntries SET Value = REPLACE(Value, 'New(second) sales invoice', 'New(second) invoice')
                WHERE "Key" IN (
                        'SubLabelNameOnBill', 'SubLabelSettings_Receipt', 'SubLabelEInvoicingSettings',
                        'AppSubLabelSettings_Receipt', 'AppSubLabelEInvoicingSettings')
                  AND Value LIKE '%New(second) sales invoice%';
                """);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }
    }
}

#nullable enable
