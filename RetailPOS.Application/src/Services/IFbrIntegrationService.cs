using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// FBR e-invoicing integration: settings, invoice submission, the submission queue and its
/// retry/reconciliation.
/// </summary>
public interface IFbrIntegrationService
{
    /// <summary>Loads the persisted FBR settings.</summary>
    Task<FbrSettingsDto> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>Persists the FBR settings.</summary>
    Task SaveSettingsAsync(FbrSettingsDto dto, CancellationToken ct = default);

    /// <summary>Connectivity check used by the 'Test Connection' button.</summary>
    Task<bool> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>Submits one sales invoice to FBR and returns FBR's invoice number.</summary>
    Task<string> SubmitInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>Pending and failed submissions.</summary>
    Task<IReadOnlyList<FbrSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default);

    /// <summary>Re-submits a single queued submission.</summary>
    Task<string> RetrySubmissionAsync(int submissionId, CancellationToken ct = default);

    /// <summary>
    /// Reconciles pending submissions against FBR; returns the count actually reconciled.
    /// </summary>
    Task<int> ReportPendingAsync(CancellationToken ct = default);
}
