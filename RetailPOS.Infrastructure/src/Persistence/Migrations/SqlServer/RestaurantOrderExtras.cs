/*
 * Declares an EF Core migration bound to the SQL Server context, whose identifier orders it among
 * that context's migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261129112602_RestaurantOrderExtras")]
public partial class RestaurantOrderExtras : Migration
{
    /// <summary>
    /// The parameterless constructor lets EF Core create this migration by reflection.
    /// </summary>
    public RestaurantOrderExtras()
    {
    }
}
