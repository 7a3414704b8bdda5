using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Read-only access to the audit-trail log over the WebAPI.</summary>
public interface IAuditTrailApiClient
{
    /// <summary>Most recent audit-log entries.</summary>
    Task<List<AuditLogEntryDto>> GetRecentAsync(
        int count,
        string? moduleFilter = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken ct = default);
}
