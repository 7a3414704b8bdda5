/*
 * EF Core migration for SQLite that adds two nullable columns to ShiftSessions, an operational
 * date and a shift number, and drops them again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

public partial class PumpOperationalDate : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows get NULL and need no default; the DateTime is stored as TEXT.
        migrationBuilder.AddColumn<DateTime>(
            name: "OperationalDate",
            table: "ShiftSessions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "OperationalShiftNo",
            table: "ShiftSessions",
            type: "INTEGER",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverses Up; values held in these columns are lost.
        migrationBuilder.DropColumn(name: "OperationalDate", table: "ShiftSessions");
        migrationBuilder.DropColumn(name: "OperationalShiftNo", table: "ShiftSessions");
    }
}
