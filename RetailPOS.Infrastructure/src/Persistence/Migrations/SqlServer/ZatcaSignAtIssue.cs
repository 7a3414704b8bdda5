/*
 * Extends the two submission tables, ZatcaInvoiceSubmissions and ZatcaCreditNoteSubmissions, with
 * columns for signed and cleared XML, a signing time, a last-attempt time and an Icv integer, plus
 * a DocumentType column on the credit-note table only. Up adds eleven columns and Down drops those
 * same eleven, table by table in the same order, so a rollback returns both tables to their
 * earlier shape. Every new column except DocumentType is nullable, so rows that exist before the
 * upgrade hold NULL in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class ZatcaSignAtIssue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // nvarchar(max) has no fixed length limit and stores the XML as Unicode text, so a
            // full document fits in one row.
            migrationBuilder.AddColumn<string>(
                name: "ClearedXml",
                table: "ZatcaInvoiceSubmissions",
                type: "nvarchar(max)",
                nullable: true);

            // Nullable int, so rows created before this migration, or not yet given a value, read
            // back as NULL rather than zero.
            migrationBuilder.AddColumn<int>(
                name: "Icv",
                table: "ZatcaInvoiceSubmissions",
                type: "int",
                nullable: true);

            // datetime2 stores no offset or time zone, so callers must agree on one convention
            // when writing and comparing these times.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastAttemptAt",
                table: "ZatcaInvoiceSubmissions",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SignedAt",
                table: "ZatcaInvoiceSubmissions",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedXml",
                table: "ZatcaInvoiceSubmissions",
                type: "nvarchar(max)",
                nullable: true);

            // The credit-note table gets the same five columns as the invoice table, so code
            // handling either kind of submission sees matching fields.
            migrationBuilder.AddColumn<string>(
                name: "ClearedXml",
                table: "ZatcaCreditNoteSubmissions",
                type: "nvarchar(max)",
                nullable: true);

            // This is the only non-nullable column added, so SQL Server fills existing rows with
            // the defaultValue given here; maxLength 20 matches nvarchar(20), and longer values
            // are rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "DocumentType",
                table: "ZatcaCreditNoteSubmissions",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "Icv",
                table: "ZatcaCreditNoteSubmissions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "LastAttemptAt",
                table: "ZatcaCreditNoteSubmissions",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SignedAt",
                table: "ZatcaCreditNoteSubmissions",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SignedXml",
                table: "ZatcaCreditNoteSubmissions",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any signed or cleared XML and timestamps already
            // stored, so rolling back loses that data.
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

            // Removes the credit-note-only column that Up added.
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

            // Last drop, leaving both tables with only the columns they had before Up ran.
            migrationBuilder.DropColumn(
                name: "SignedXml",
                table: "ZatcaCreditNoteSubmissions");
        }
    }
}
