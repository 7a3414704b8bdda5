/*
 * Adds two nullable columns, OperationalDate and OperationalShiftNo, to the ShiftSessions table on
 * SQL Server; Down drops both so the migration can be rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class PumpOperationalDate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing ShiftSessions rows get NULL and need no default
            // value.
            migrationBuilder.AddColumn<DateTime>(
                name: "OperationalDate",
                table: "ShiftSessions",
                type: "datetime2",
                nullable: true);

            // The column is nullable like OperationalDate, so either value can be absent on a row.
            migrationBuilder.AddColumn<int>(
                name: "OperationalShiftNo",
                table: "ShiftSessions",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "OperationalDate",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OperationalShiftNo",
                table: "ShiftSessions");
        }
    }
}
