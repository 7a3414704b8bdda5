/*
 * Adds four nullable heartbeat columns to the SQLite Terminals table in Up, and Down drops the
 * same four, losing any values stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261106185204_TerminalHeartbeat")]
    public partial class TerminalHeartbeat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Heartbeat fields on the terminal ledger. All nullable so existing rows
            // upgrade in place with no backfill.
            migrationBuilder.AddColumn<string>(
                name: "AppVersion",
                table: "Terminals",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // SQLite does not enforce declared text lengths, so this 64 limit, like the 40 above,
            // is only checked where the model applies it.
            migrationBuilder.AddColumn<string>(
                name: "LastIp",
                table: "Terminals",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // The SQLite provider stores DateTime values as TEXT, since SQLite has no date type.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSeenAtUtc",
                table: "Terminals",
                type: "TEXT",
                nullable: true);

            // Maps the int to SQLite's INTEGER affinity.
            migrationBuilder.AddColumn<int>(
                name: "LatencyMs",
                table: "Terminals",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards every reported value; running Up again brings each column back as
            // null.
            migrationBuilder.DropColumn(
                name: "AppVersion",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "LastIp",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "LastSeenAtUtc",
                table: "Terminals");

            // Each drop names the same table and column as its matching add in Up.
            migrationBuilder.DropColumn(
                name: "LatencyMs",
                table: "Terminals");
        }
    }
}
