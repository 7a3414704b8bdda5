/*
 * Client contract for FBR Digital Invoicing. Settings are read and saved as one FbrSettingsDto,
 * and TestConnectionAsync reports a bool. Queued submissions that are pending or failed can be
 * listed and retried one at a time by id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// API client for FBR Digital Invoicing settings + queue.
/// </summary>
public interface IFbrApiClient
{
    Task<FbrSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(FbrSettingsDto dto, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
    Task<List<FbrSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default);
    /// <summary>
    /// Retry returns string?, so the caller has to handle both a null and a text result.
    /// </summary>
    Task<string?> RetrySubmissionAsync(int submissionId, CancellationToken ct = default);
}
