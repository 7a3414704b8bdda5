using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Reads the audit log.
/// </summary>
public interface IAuditTrailService
{
    /// <summary>
    /// The most recent changes, optionally filtered by module and date range.
    /// </summary>
    Task<IReadOnlyList<AuditLogEntryDto>> GetRecentAsync(
        int count, string? moduleFilter = null,
        DateTime? fromDate = null, DateTime? toDate = null,
        CancellationToken ct = default);
}
