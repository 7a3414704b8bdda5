#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
[DbContext(typeof(SqliteRetailPosDbContext))]
[Migration("20261030120432_HistoricalRecords")]
public partial class HistoricalRecords : Migration
{
}
