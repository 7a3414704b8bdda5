using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Who-changed-what feed — composed from the per-business event tables.</summary>
public interface IAuditTrailService
{
    /// <summary>
    /// count caps how many entries come back; the module and date filters are optional and default
    /// to null.
    /// </summary>
    Task<IReadOnlyList<AuditLogEntryDto>> GetRecentAsync(
        int count, string? moduleFilter = null,
        DateTime? fromDate = null, DateTime? toDate = null,
        CancellationToken ct = default);
}
