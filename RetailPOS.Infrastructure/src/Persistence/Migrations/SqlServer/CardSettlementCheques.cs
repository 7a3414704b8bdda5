/*
 * Undoes this Entity Framework Core migration on SQL Server by dropping three tables in a fixed
 * order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    public partial class CardSettlementCheques : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable emits a plain DROP TABLE, so Down expects every table to exist and
            // fails on the first one that does not.
            migrationBuilder.DropTable(
                name: "CardSettlementLines");

            migrationBuilder.DropTable(
                name: "ChequeRecords");

            // CardSettlements is dropped last, so any foreign key from the two tables already
            // dropped is gone before it goes.
            migrationBuilder.DropTable(
                name: "CardSettlements");
        }
    }
}
