/*
 * Carries a migration failure message while keeping the underlying exception as its inner cause.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace RetailPOS.Infrastructure.Persistence;

public class DatabaseMigrationException : Exception
{
    public DatabaseMigrationException(string message, Exception inner) : base(message, inner) { }
}
