using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [DbContext(typeof(SqliteRetailPosDbContext))]
    [Migration("20261113180730_ClinicPhase1")]
    public partial class ClinicPhase1 : Migration
    {
    }
}
