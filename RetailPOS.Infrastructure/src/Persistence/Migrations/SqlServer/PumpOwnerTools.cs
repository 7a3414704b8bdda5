using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261029192104_PumpOwnerTools")]
public partial class PumpOwnerTools : Migration
{
}
