using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261029185726_PumpTankControl")]
    public partial class PumpTankControl : Migration
    {
    }
}
