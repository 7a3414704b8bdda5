namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261118185817_PumpReceiptCostPending")]
    public partial class PumpReceiptCostPending : Migration
    {
    }
}
