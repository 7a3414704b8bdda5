/*
 * Builds the SQL Server context for EF Core design-time tools such as migrations, without the
 * application's runtime configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RetailPOS.Infrastructure.Persistence;

public sealed class SqlServerRetailPosDbContextFactory : IDesignTimeDbContextFactory<SqlServerRetailPosDbContext>
{
    public SqlServerRetailPosDbContext CreateDbContext(string[] args)
    {
        // Targets a local server with Windows integrated authentication and accepts the server
        // certificate without validating it.
        var options = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>()
            .UseSqlServer("Server=localhost;Database=RetailPOS_DesignTime;Trusted_Connection=True;TrustServerCertificate=True;")
            .Options;

        return new SqlServerRetailPosDbContext(options);
    }
}
