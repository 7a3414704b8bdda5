/*
 * Entity Framework Core migration whose Down step reverts the schema by dropping three tables in
 * sequence: CardSettlementLines, ChequeRecords, then CardSettlements.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class CardSettlementCheques : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped outright, so a rollback discards every row these tables hold.
            migrationBuilder.DropTable(
                name: "CardSettlementLines");

            migrationBuilder.DropTable(
                name: "ChequeRecords");

            migrationBuilder.DropTable(
                name: "CardSettlements");
        }
    }
}
