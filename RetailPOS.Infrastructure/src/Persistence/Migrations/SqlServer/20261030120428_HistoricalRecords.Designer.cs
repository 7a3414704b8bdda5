using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261030120428_HistoricalRecords")]
    public partial class HistoricalRecords : Migration
    {
    }
}
