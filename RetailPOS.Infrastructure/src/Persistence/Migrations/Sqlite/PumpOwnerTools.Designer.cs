#pragma warning disable CS8618, CS0219, CS1591
namespace RetailPOS.Infrastructure.Persistence.Migrations.Sqlite
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::RetailPOS.Infrastructure.Persistence.SqliteRetailPosDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261029192108_PumpOwnerTools")]
    partial class PumpOwnerTools
    {
    }
}
#pragma warning restore CS8618, CS0219, CS1591
