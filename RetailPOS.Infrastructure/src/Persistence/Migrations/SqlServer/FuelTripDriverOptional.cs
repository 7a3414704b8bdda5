/*
 * Registers an Entity Framework Core migration, identified by its timestamped id, for the SQL
 * Server retail POS database context.
 */
namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(RetailPOS.Infrastructure.Persistence.SqlServerRetailPosDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261023132753_FuelTripDriverOptional")]
public partial class FuelTripDriverOptional : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// EF Core creates migrations through a parameterless constructor, so this one must stay
    /// public; it does no setup.
    /// </summary>
    public FuelTripDriverOptional()
    {
    }
}
