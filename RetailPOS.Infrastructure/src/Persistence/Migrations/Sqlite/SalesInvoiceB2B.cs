/*
 * Adds a nullable IsB2B flag column to SalesInvoices for the SQLite context, and removes it again
 * on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261014163428_SalesInvoiceB2B")]
    public partial class SalesInvoiceB2B : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the bool as INTEGER; because the column is nullable, existing invoice
            // rows get NULL.
            migrationBuilder.AddColumn<bool>(
                name: "IsB2B",
                table: "SalesInvoices",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any IsB2B values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsB2B",
                table: "SalesInvoices");
        }
    }
}
