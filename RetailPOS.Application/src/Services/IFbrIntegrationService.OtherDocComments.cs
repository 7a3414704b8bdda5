using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Tax-authority invoice reporting. Each submission is queued, and a failed row can be retried by
/// its submission id.
/// </summary>
public interface IFbrIntegrationService
{
    /// <summary>Read the FBR settings.</summary>
    Task<FbrSettingsDto> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>Create-or-update the FBR settings.</summary>
    Task SaveSettingsAsync(FbrSettingsDto dto, CancellationToken ct = default);

    /// <summary>Probe FBR connectivity with the saved settings.</summary>
    Task<bool> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>Submit an invoice to FBR; returns the resulting status.</summary>
    Task<string> SubmitInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>All Pending and Failed submission queue rows.</summary>
    Task<IReadOnlyList<FbrSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default);

    /// <summary>Attempt a submission again; returns the resulting status.</summary>
    Task<string> RetrySubmissionAsync(int submissionId, CancellationToken ct = default);

    /// <summary>Report pending submissions to FBR.</summary>
    Task<int> ReportPendingAsync(CancellationToken ct = default);
}
