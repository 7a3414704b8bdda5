using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261129162837_PumpGapsK")]
    public partial class PumpGapsK : Migration
    {
    }
}
