/*
 * Adds an optional link from a customer to a supplier by adding a nullable LinkedSupplierId column
 * to Customers, indexing it uniquely and tying it to Suppliers.Id with a foreign key; Down removes
 * these in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <summary>
    /// إضافة ربط اختياري بين عميل ومورد.
    ///
    /// هجرة SQLite فقط. المقيد UNIQUE على LinkedSupplierId (قابل للقيمة NULL) يضمن مورداً واحداً
    /// مرتبطاً بعميل واحد كحد أقصى.
    /// </summary>
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261106175222_LinkedParties")]
    public partial class LinkedParties : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing customer rows stay valid with no supplier linked.
            migrationBuilder.AddColumn<int>(
                name: "LinkedSupplierId",
                table: "Customers",
                type: "INTEGER",
                nullable: true);

            // Unique means a supplier links to at most one customer, while SQLite treats NULLs as
            // distinct, so any number of customers can stay unlinked.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_LinkedSupplierId",
                table: "Customers",
                column: "LinkedSupplierId",
                unique: true);

            // Restrict blocks deleting a supplier that a customer still references.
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
            // The foreign key goes first because it depends on the column.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Suppliers_LinkedSupplierId",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customers_LinkedSupplierId",
                table: "Customers");

            // Dropped last, after the key and index that use it.
            migrationBuilder.DropColumn(
                name: "LinkedSupplierId",
                table: "Customers");
        }
    }
}
