/*
 * Gives customer rows an optional link to a supplier in the SQL Server schema and removes it on
 * rollback. Up adds the nullable column, then a unique index over non-null values, then a foreign
 * key to Suppliers.Id. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261106175217_LinkedParties")]
    public partial class LinkedParties : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing customer rows need no value and start unlinked.
            migrationBuilder.AddColumn<int>(
                name: "LinkedSupplierId",
                table: "Customers",
                type: "int",
                nullable: true);

            // Filtered unique index: a supplier can be linked to at most one customer, but
            // many NULLs are allowed (most parties have no link).
            migrationBuilder.CreateIndex(
                name: "IX_Customers_LinkedSupplierId",
                table: "Customers",
                column: "LinkedSupplierId",
                unique: true,
                filter: "[LinkedSupplierId] IS NOT NULL");

            // Restrict makes deleting a supplier fail while any customer still references it,
            // instead of cascading or clearing the link.
            migrationBuilder.AddForeignKey(
                name: "FK_Customers_Suppliers_LinkedSupplierId",
                table: "Customers",
                column: "LinkedSupplierId",
                principalTable: "Suppliers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because the constraint depends on the column removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Suppliers_LinkedSupplierId",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customers_LinkedSupplierId",
                table: "Customers");

            // Any stored links are lost with the column.
            migrationBuilder.DropColumn(
                name: "LinkedSupplierId",
                table: "Customers");
        }
    }
}
