/*
 * Forwards an audit-log query to the audit trail service and returns the entries as a new List.
 * The query is an entry count plus an optional module and date range.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectAuditTrailApiClient : IAuditTrailApiClient
{
    private readonly IAuditTrailService _service;

    public DirectAuditTrailApiClient(IAuditTrailService service)
    {
        _service = service;
    }

    public async Task<List<AuditLogEntryDto>> GetRecentAsync(
        int count,
        string? moduleFilter = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken ct = default)
        => (await _service.GetRecentAsync(count, moduleFilter, fromDate, toDate, ct)).ToList();
}
