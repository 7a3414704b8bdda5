/*
 * An Entity Framework Core migration for the SQL Server context that adds a nullable int
 * MoneyAccountId column to eleven tables and removes it again on rollback. Up and Down each touch
 * the same tables, in the same order, one column per table. The DbContext attribute ties it to
 * SqlServerRetailPosDbContext, and the migration id orders it among that context's other
 * migrations.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using RetailPOS.Infrastructure.Persistence.SqlServer;

    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261024083219_PaymentMoneyAccounts")]
    public partial class PaymentMoneyAccounts : Migration
    {
        /// <summary>
        /// Each column is added as nullable, so existing rows get NULL and need no default value.
        /// Up creates no foreign key or index, so nothing at the database level limits which int
        /// values the column holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each call changes a different table, so the order of these calls has no effect. A
            // table added to one method must also be added to the other, or rollback leaves a
            // stray column behind.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SupplierPayments",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesReturns",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesInvoices",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalesInvoicePayments",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "SalaryPayments",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseReturns",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseInvoices",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "PurchaseInvoicePayments",
                type: "int",
                nullable: true);

            // The explicit type "int" fixes the SQL Server column type instead of relying on the
            // provider's mapping of the CLR int.
            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "FuelDeliveries",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "Expenses",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MoneyAccountId",
                table: "CustomerPayments",
                type: "int",
                nullable: true);
        }

        /// <summary>
        /// Down drops the columns directly because Up put no constraint or index on them. Any
        /// account ids stored in these columns are lost on rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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

            // This drop matches the last column added in Up, so after Down all eleven tables are
            // back to their earlier shape.
            migrationBuilder.DropColumn(
                name: "MoneyAccountId",
                table: "CustomerPayments");
        }
    }
}
