/*
 * Serves the audit trail client interface in-process. Its one query forwards the count, the
 * optional module and date filters, and the token to the audit service, and copies the result into
 * a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectAuditTrailApiClient : IAuditTrailApiClient
{
    private readonly IAuditTrailService _service;
    public DirectAuditTrailApiClient(IAuditTrailService service) { _service = service; }

    public async Task<List<AuditLogEntryDto>> GetRecentAsync(int count, string? moduleFilter = null,
        DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default)
        => [.. await _service.GetRecentAsync(count, moduleFilter, fromDate, toDate, ct)];
}
