using RetailPOS.Infrastructure.Persistence.Sqlite;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SqliteRetailPosDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261008150630_ZatcaSignAtIssue")]
    public partial class ZatcaSignAtIssue : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ClearedXml",
                table: "ZatcaInvoiceSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Icv",
                table: "ZatcaInvoiceSubmissions",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<global::System.DateTime>(
                name: "LastAttemptAt",
                table: "ZatcaInvoiceSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<global::System.DateTime>(
                name: "SignedAt",
                table: "ZatcaInvoiceSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedXml",
                table: "ZatcaInvoiceSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ClearedXml",
                table: "ZatcaCreditNoteSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DocumentType",
                table: "ZatcaCreditNoteSubmissions",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "Icv",
                table: "ZatcaCreditNoteSubmissions",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<global::System.DateTime>(
                name: "LastAttemptAt",
                table: "ZatcaCreditNoteSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<global::System.DateTime>(
                name: "SignedAt",
                table: "ZatcaCreditNoteSubmissions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedXml",
                table: "ZatcaCreditNoteSubmissions",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ClearedXml",
                table: "ZatcaInvoiceSubmissions");

            migrationBuilder.DropColumn(
                name: "Icv",
                table: "ZatcaInvoiceSubmissions");

            migrationBuilder.DropColumn(
                name: "LastAttemptAt",
                table: "ZatcaInvoiceSubmissions");

            migrationBuilder.DropColumn(
                name: "SignedAt",
                table: "ZatcaInvoiceSubmissions");

            migrationBuilder.DropColumn(
                name: "SignedXml",
                table: "ZatcaInvoiceSubmissions");

            migrationBuilder.DropColumn(
                name: "ClearedXml",
                table: "ZatcaCreditNoteSubmissions");

            migrationBuilder.DropColumn(
                name: "DocumentType",
                table: "ZatcaCreditNoteSubmissions");

            migrationBuilder.DropColumn(
                name: "Icv",
                table: "ZatcaCreditNoteSubmissions");

            migrationBuilder.DropColumn(
                name: "LastAttemptAt",
                table: "ZatcaCreditNoteSubmissions");

            migrationBuilder.DropColumn(
                name: "SignedAt",
                table: "ZatcaCreditNoteSubmissions");

            migrationBuilder.DropColumn(
                name: "SignedXml",
                table: "ZatcaCreditNoteSubmissions");
        }
    }
}
