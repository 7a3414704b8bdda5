using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Persistence;

/// <summary>Raised when applying database migrations fails, carrying the original error.</summary>
public class DatabaseMigrationException : Exception
{
    /// <summary>
    /// The original failure stays available to callers as InnerException.
    /// </summary>
    public DatabaseMigrationException(string message, Exception inner) : base(message, inner) { }
}
