#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261029184405_PumpDailyOperations")]
    public partial class PumpDailyOperations : Migration
    {
        public PumpDailyOperations()
        {
        }
    }
}
