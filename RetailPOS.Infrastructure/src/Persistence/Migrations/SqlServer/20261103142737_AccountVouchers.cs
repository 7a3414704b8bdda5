/*
 * Declares an Entity Framework Core migration, bound by its attributes to the SQL Server context
 * and its migration identifier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailPOS.Infrastructure.Persistence.Contexts;

#nullable disable

namespace RetailPOS.Infrastructure.Persistence.Migrations.SqlServer;

[DbContext(typeof(SqlServerRetailPosDbContext))]
[Migration("20261103142737_AccountVouchers")]
public partial class AccountVouchers : Migration
{
    /// <summary>
    /// EF Core creates migrations through a parameterless constructor like this one.
    /// </summary>
    public AccountVouchers()
    {
    }
}
