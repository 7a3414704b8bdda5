/*
 * Adds a required IsManual bit column to JournalEntries, then marks rows whose VoucherNo starts
 * with JV-MAN- as manual. Down removes the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <summary>SQL Server: flag manual journal vouchers.</summary>
    public partial class ManualJournalFlag : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows so the non-null column can be added. This must
            // run before the UPDATE below, which writes to it.
            migrationBuilder.AddColumn<bool>(
                name: "IsManual",
                table: "JournalEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Backfill: existing vouchers numbered 'JV-MAN-' are manual.
            migrationBuilder.Sql(
                "UPDATE [JournalEntries] SET [IsManual] = 1 WHERE [VoucherNo] LIKE 'JV-MAN-%';");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every flag. Re-applying Up restores only the
            // prefix-based values.
            migrationBuilder.DropColumn(name: "IsManual", table: "JournalEntries");
        }
    }
}
