namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using RetailPOS.Infrastructure.Persistence;


    /// <inheritdoc />
    [DbContext(typeof(SqlServerRetailPosDbContext))]
    [Migration("20261021134916_FuelDistribution")]
    public partial class FuelDistribution : Migration
    {
    }
}
