/*
 * Implements the ZATCA client contract by forwarding settings, onboarding, storage-folder,
 * submission-queue, invoice-print and batch calls to the integration service. Methods that return
 * collections await the service and copy the results into new Lists. Every other method hands back
 * the service's own task, so its result and any exception reach the caller unchanged. The class
 * holds no state beyond the service reference. It enforces no order among the onboarding calls,
 * which are CSR generation, the compliance CSID, the compliance checks and the production CSID.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

// In-process ZATCA client — wraps IZatcaIntegrationService. Each call goes
// straight to the application service (no HTTP).
public class DirectZatcaApiClient : IZatcaApiClient
{
    private readonly IZatcaIntegrationService _service;

    public DirectZatcaApiClient(IZatcaIntegrationService service)
    {
        _service = service;
    }

    public Task<ZatcaSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(ZatcaSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    public Task<ZatcaOnboardingStatusDto> GetOnboardingStatusAsync(CancellationToken ct = default)
        => _service.GetOnboardingStatusAsync(ct);

    /// <summary>
    /// replaceIssuedCertificates defaults to false, so passing true requires an explicit argument
    /// from the caller.
    /// </summary>
    public Task GenerateCsrAsync(bool replaceIssuedCertificates = false, CancellationToken ct = default)
        => _service.GenerateCsrAsync(replaceIssuedCertificates, ct);

    public Task<string> GetStorageDirectoryAsync(CancellationToken ct = default)
        => _service.GetStorageDirectoryAsync(ct);

    public Task<ZatcaStorageChangeDto> SetStorageDirectoryAsync(string folder, CancellationToken ct = default)
        => _service.SetStorageDirectoryAsync(folder, ct);

    /// <summary>
    /// The otp string is forwarded untouched, with no trimming or format check here.
    /// </summary>
    public Task RequestComplianceCsidAsync(string otp, CancellationToken ct = default)
        => _service.RequestComplianceCsidAsync(otp, ct);

    public async Task<List<ZatcaComplianceCheckResultDto>> RunComplianceChecksAsync(CancellationToken ct = default)
    {
        var results = await _service.RunComplianceChecksAsync(ct);
        return results.ToList();
    }

    public Task RequestProductionCsidAsync(CancellationToken ct = default)
        => _service.RequestProductionCsidAsync(ct);

    public async Task<List<ZatcaSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default)
    {
        var items = await _service.GetPendingAndFailedAsync(ct);
        return items.ToList();
    }

    /// <summary>
    /// kind and submissionId are forwarded as a pair, and this class does not check that they match
    /// an item from GetPendingAndFailedAsync.
    /// </summary>
    public Task<string> RetrySubmissionAsync(string kind, int submissionId, CancellationToken ct = default)
        => _service.RetrySubmissionAsync(kind, submissionId, ct);

    /// <summary>
    /// A null result is passed straight through, so callers must be ready for an invoice that has
    /// no QR value.
    /// </summary>
    public Task<string?> GetQrBase64ForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
        => _service.GetQrBase64ForInvoiceAsync(salesInvoiceId, ct);

    public Task<ZatcaInvoicePrintInfoDto?> GetInvoicePrintInfoAsync(int salesInvoiceId, CancellationToken ct = default)
        => _service.GetInvoicePrintInfoAsync(salesInvoiceId, ct);

    public Task<int> ReportPendingAsync(CancellationToken ct = default)
        => _service.ReportPendingAsync(ct);

    /// <summary>
    /// The caller's list is passed by reference rather than copied, so any change made to it during
    /// the call is visible to the service.
    /// </summary>
    public Task<ZatcaBatchResultDto> SubmitBatchAsync(IReadOnlyList<ZatcaQueueKeyDto> items, CancellationToken ct = default)
        => _service.SubmitBatchAsync(items, ct);
}
