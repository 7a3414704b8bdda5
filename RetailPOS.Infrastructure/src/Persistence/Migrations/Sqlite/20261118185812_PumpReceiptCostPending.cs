#pragma warning disable CS1591
namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
/// <inheritdoc />
[DbContext(typeof(SqliteRetailPosDbContext))]
[Migration("20261118185812_PumpReceiptCostPending")]
public partial class PumpReceiptCostPending : Migration
{
}
