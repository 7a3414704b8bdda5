/*
 * EF Core schema migration for SQL Server that adds a nullable boolean IsB2B column to
 * SalesInvoices on Up and removes it on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

/// <inheritdoc />
[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261014163423_SalesInvoiceB2B")]
public partial class SalesInvoiceB2B : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing invoice rows receive NULL and the column needs no default value.
        migrationBuilder.AddColumn<bool>(
            name: "IsB2B",
            table: "SalesInvoices",
            type: "bit",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverting discards whatever IsB2B values were stored since Up ran.
        migrationBuilder.DropColumn(
            name: "IsB2B",
            table: "SalesInvoices");
    }
}
