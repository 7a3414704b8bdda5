/*
 * Adds an optional customer name column to the SQLite SalesInvoices table and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261206182950_SalesInvoiceNameOnBill")]
    /// <inheritdoc />
    public partial class SalesInvoiceNameOnBill : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoice rows need no default and simply hold NULL; SQLite does
            // not itself enforce the 100-character length on TEXT.
            migrationBuilder.AddColumn<string>(
                name: "CustomerNameOnBill",
                table: "SalesInvoices",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any names already stored in this column are lost on rollback.
            migrationBuilder.DropColumn(
                name: "CustomerNameOnBill",
                table: "SalesInvoices");
        }
    }
}
