/*
 * EF Core migration for the SQLite context that adds three optional text columns to SalesInvoices
 * for a business buyer's name, street and VAT number, and sets a comment on TaxProfiles. Down
 * drops those columns and clears the comment again, undoing Up in reverse order.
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
            // Only the table comment changes here, so no TaxProfiles columns or rows are touched.
            migrationBuilder.AlterTable(
                name: "TaxProfiles",
                comment: "تحديد اللغة الأساسية للفواتير (Locale.language) — AR/EN. يُطبعها المزامن مع زاتكا عبر TaxProfileAccessor.");

            // The new columns are nullable with no default, so invoices that already exist get
            // NULL in each one.
            migrationBuilder.AddColumn<string>(
                name: "CounterpartyRegistrationName",
                table: "SalesInvoices",
                type: "TEXT",
                maxLength: 200,
                nullable: true,
                comment: "اسم الطرف الثاني (B2B) — يُطبع في الفاتورة فقط دون أن يُخزَّن كاسم عميل دائم.");

            migrationBuilder.AddColumn<string>(
                name: "CounterpartyStreetName",
                table: "SalesInvoices",
                type: "TEXT",
                maxLength: 500,
                nullable: true,
                comment: "عنوان التسليم (B2B) — Buyer/PostalAddress/StreetName.");

            // SQLite does not enforce the length limit on a TEXT column, so the 15-character cap
            // is only schema metadata.
            migrationBuilder.AddColumn<string>(
                name: "CounterpartyVatNumber",
                table: "SalesInvoices",
                type: "TEXT",
                maxLength: 15,
                nullable: true,
                comment: "الرقم الضريبي للطرف الثاني (B2B) — يُحفظ في الفاتورة فقط، لا يُنشئ عميلاً دائماً.");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any counterparty data stored on invoices since Up
            // ran.
            migrationBuilder.DropColumn(
                name: "CounterpartyRegistrationName",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "CounterpartyStreetName",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "CounterpartyVatNumber",
                table: "SalesInvoices");

            // Because only oldComment is given, the TaxProfiles comment is reset to none.
            migrationBuilder.AlterTable(
                name: "TaxProfiles",
                oldComment: "تحديد اللغة الأساسية للفواتير (Locale.language) — AR/EN. يُطبعها المزامن مع زاتكا عبر TaxProfileAccessor.");
        }
    }
}
