/*
 * Adds a nullable integer MoneyAccountId column to eleven payment, invoice, return, expense and
 * delivery tables in the SQLite schema, and removes it again on rollback. EF Core runs Up when
 * applying this migration and Down when reverting it. The DbContext attribute binds it to
 * SqliteRetailPosDbContext, and the Migration id sets its place in the sequence. Up creates no
 * foreign key or index, so nothing in this step ties the new column to another table.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261024083224_PaymentMoneyAccounts")]
    public partial class PaymentMoneyAccounts : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing SupplierPayments rows can take NULL without a default value;
            // rows written before this migration therefore carry no account.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SupplierPayments",
                type: "INTEGER",
                nullable: true);

            // INTEGER is SQLite's integer type and matches the int column type, the same for all
            // eleven tables.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesReturns",
                type: "INTEGER",
                nullable: true);

            // Sales invoices get the column as well as their individual payments on the next
            // table, so an account can be recorded at either level.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesInvoices",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesInvoicePayments",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalaryPayments",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseReturns",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseInvoices",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseInvoicePayments",
                type: "INTEGER",
                nullable: true);

            // FuelDeliveries and Expenses get the same column, so money leaving through these
            // records can be tied to an account like the payment tables.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "FuelDeliveries",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "Expenses",
                type: "INTEGER",
                nullable: true);

            // Last of the eleven additions; every table named in Up has a matching DropColumn in
            // Down.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "CustomerPayments",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any account values stored since Up ran, so rolling back loses
            // which account each payment used.
            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "SupplierPayments");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "SalesReturns");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "SalesInvoicePayments");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "SalaryPayments");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "PurchaseReturns");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "PurchaseInvoices");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "PurchaseInvoicePayments");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "FuelDeliveries");

            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "Expenses");

            // Down drops the columns in the same order Up added them. Since Up added no
            // constraints, the drop order does not matter.
            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "CustomerPayments");
        }
    }
}
