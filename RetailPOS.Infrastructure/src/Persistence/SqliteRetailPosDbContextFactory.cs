/*
 * Builds the SQLite context for EF Core design-time tools, without the application's runtime
 * configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RetailPOS.Infrastructure.Persistence;

public sealed class SqliteRetailPosDbContextFactory : IDesignTimeDbContextFactory<SqliteRetailPosDbContext>
{
    public SqliteRetailPosDbContext CreateDbContext(string[] args)
    {
        // The relative Data Source resolves against the tool's working directory, and SQLite
        // creates the file if it is absent.
        var options = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
            .UseSqlite("Data Source=retailpos-design-time.db")
            .Options;

        return new SqliteRetailPosDbContext(options);
    }
}
