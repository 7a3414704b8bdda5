/*
 * Adds a required boolean IsManual column to JournalEntries, stored as a SQLite INTEGER defaulting
 * to false, then backfills it from voucher numbers; Down removes it again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class ManualJournalFlag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing vouchers numbered as manual journals (JV-MAN-*) get the
            // manual flag set; all others default to false.
            migrationBuilder.AddColumn<bool>(
                name: "IsManual",
                table: "JournalEntries",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
            // Must run after AddColumn so the column exists; SQLite stores booleans as 0/1, so
            // 'JV-MAN-0042' becomes 1 while 'JV-0042' keeps 0.
            migrationBuilder.Sql(
                "UPDATE \"JournalEntries\" SET \"IsManual\" = 1 WHERE \"VoucherNo\" LIKE 'JV-MAN-%';");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every flag value; running Up again restores only the ones
            // derivable from the JV-MAN- prefix.
            migrationBuilder.DropColumn(
                name: "IsManual",
                table: "JournalEntries");
        }
    }
}
