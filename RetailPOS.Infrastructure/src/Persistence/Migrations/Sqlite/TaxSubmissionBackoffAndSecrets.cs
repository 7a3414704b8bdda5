using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

/// <summary>
/// Tax-submission retry/back-off improvement:
/// each queue gains a nullable DateTime NextAttemptAt marking when a row becomes
/// eligible for its next submission attempt. Nullable → backwards-compatible
/// for existing rows (NULL = eligible immediately).
///
/// The FBR queue also gains a nullable LastAttemptAt column.
/// </summary>
[DbContext(typeof(SqliteRetailPosDbContext))]
[Migration("20261015132140_TaxSubmissionBackoffAndSecrets")]
public partial class TaxSubmissionBackoffAndSecrets : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so rows already in the queue get NULL and existing inserts
        // that omit the column keep working. SQLite can add such a column in place, with no table
        // rebuild.
        migrationBuilder.AddColumn<DateTime>(
            name: "NextAttemptAt",
            table: "ZatcaInvoiceSubmissions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "NextAttemptAt",
            table: "ZatcaCreditNoteSubmissions",
            type: "TEXT",
            nullable: true);

        // Only the FBR queue gets LastAttemptAt here; the ZATCA tables receive NextAttemptAt
        // alone.
        migrationBuilder.AddColumn<DateTime>(
            name: "LastAttemptAt",
            table: "FbrInvoiceSubmissions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "NextAttemptAt",
            table: "FbrInvoiceSubmissions",
            type: "TEXT",
            nullable: true);
    }

    /// <summary>
    /// Dropping the columns discards any scheduled retry times, so every row that was waiting
    /// becomes a NULL-equivalent that reads as eligible immediately after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "NextAttemptAt", table: "ZatcaInvoiceSubmissions");
        migrationBuilder.DropColumn(name: "NextAttemptAt", table: "ZatcaCreditNoteSubmissions");
        migrationBuilder.DropColumn(name: "LastAttemptAt", table: "FbrInvoiceSubmissions");
        migrationBuilder.DropColumn(name: "NextAttemptAt", table: "FbrInvoiceSubmissions");
    }
}
