using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261029183010_PumpCashControl")]
    public partial class PumpCashControl : Migration
    {
    }
}
