using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261029183003_PumpCashControl")]
public partial class PumpCashControl : Migration { }
