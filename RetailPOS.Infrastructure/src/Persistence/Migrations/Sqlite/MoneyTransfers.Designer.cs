#nullable enable
#pragma warning disable CS0105
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

partial class MoneyTransfers
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "MoneyTransfers");
    }
}
#pragma warning restore CS0105
