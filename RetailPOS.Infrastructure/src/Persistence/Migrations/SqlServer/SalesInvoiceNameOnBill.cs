/*
 * EF Core migration for SQL Server that gives SalesInvoices an optional customer name of up to 100
 * characters and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <summary>Adds the <c>CustomerNameOnBill</c> column.</summary>
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261206182955_SalesInvoiceNameOnBill")]
    public partial class SalesInvoiceNameOnBill : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing invoice rows get null and no default value
            // is needed; maxLength 100 matches the nvarchar(100) type.
            migrationBuilder.AddColumn<string>(
                name: "CustomerNameOnBill",
                table: "SalesInvoices",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any names already stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "CustomerNameOnBill",
                table: "SalesInvoices");
        }
    }
}
