using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261026103712_CustomerBilling")]
    public partial class CustomerBilling : Migration
    {
    }
}
