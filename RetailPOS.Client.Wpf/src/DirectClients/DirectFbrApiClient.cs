/*
 * Forwards FBR settings, connection testing and submission-queue calls to the integration service
 * without changing arguments or results. The only local work is in GetPendingAndFailedAsync, which
 * awaits the service and copies its items into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

// In-process FBR client — wraps IFbrIntegrationService.
public class DirectFbrApiClient : IFbrApiClient
{
    private readonly IFbrIntegrationService _service;

    public DirectFbrApiClient(IFbrIntegrationService service)
    {
        _service = service;
    }

    public Task<FbrSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(FbrSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    public Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => _service.TestConnectionAsync(ct);

    public async Task<List<FbrSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default)
    {
        var items = await _service.GetPendingAndFailedAsync(ct);
        return items.ToList();
    }

    /// <summary>
    /// The service's string result is returned unaltered; this class does not inspect it or reload
    /// the pending and failed list afterwards.
    /// </summary>
    public Task<string> RetrySubmissionAsync(int submissionId, CancellationToken ct = default)
        => _service.RetrySubmissionAsync(submissionId, ct);
}
