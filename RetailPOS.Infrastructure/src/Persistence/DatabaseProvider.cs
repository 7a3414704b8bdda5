namespace RetailPOS.Infrastructure.Persistence;

/// <summary>
/// The database engine a connection string is for: a local SQLite file, or SQL Server.
/// </summary>
public enum DatabaseProvider
{
    SqlServer,
    Sqlite
}
