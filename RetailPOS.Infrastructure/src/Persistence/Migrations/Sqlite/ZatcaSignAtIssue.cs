namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <summary>
/// Drops the ZATCA sign-queue columns (SaleInvoiceHeader.ZatcaSignStatus,
/// ZatcaSignAttempts, ZatcaSignLastAttemptUtc) for the Sqlite target.
/// </summary>
[DbContext(typeof(SqliteRetailPosDbContext))]
[Migration("20261008150630_ZatcaSignAtIssue")]
public partial class ZatcaSignAtIssue : Migration
{
}
