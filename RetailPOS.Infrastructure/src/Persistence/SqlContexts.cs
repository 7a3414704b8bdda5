/*
 * Gives the shared RetailPosDbContext one subclass per database provider, SQL Server and SQLite,
 * so each can be configured separately. It also supplies design-time factories that EF Core
 * tooling calls to build those contexts from fixed connection strings rather than application
 * configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace RetailPOS.Infrastructure.Persistence;

public sealed class SqlServerRetailPosDbContext : RetailPosDbContext
{
    /// <summary>
    /// Options typed to this subclass keep its provider settings apart from the SQLite context's
    /// when both are registered.
    /// </summary>
    public SqlServerRetailPosDbContext(DbContextOptions<SqlServerRetailPosDbContext> options)
        : base(options)
    {
    }
}

public sealed class SqliteRetailPosDbContext : RetailPosDbContext
{
    public SqliteRetailPosDbContext(DbContextOptions<SqliteRetailPosDbContext> options)
        : base(options)
    {
    }
}

public sealed class SqlServerRetailPosDbContextFactory : IDesignTimeDbContextFactory<SqlServerRetailPosDbContext>
{
    /// <summary>
    /// The tooling's args are not read, so every call targets the same local database.
    /// </summary>
    public SqlServerRetailPosDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>()
            .UseSqlServer("Server=localhost;Database=RetailPOS_DesignTime;Trusted_Connection=True;TrustServerCertificate=True;")
            .Options;
        return new SqlServerRetailPosDbContext(options);
    }
}

public sealed class SqliteRetailPosDbContextFactory : IDesignTimeDbContextFactory<SqliteRetailPosDbContext>
{
    public SqliteRetailPosDbContext CreateDbContext(string[] args)
    {
        // A relative Data Source resolves against the process working directory, so the file is
        // created wherever the tool runs.
        var options = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
            .UseSqlite("Data Source=retailpos-design-time.db")
            .Options;
        return new SqliteRetailPosDbContext(options);
    }
}
