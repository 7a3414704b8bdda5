/*
 * Zatca client: settings and onboarding status, CSR generation, and a compliance CSID requested
 * with an OTP. It also runs compliance checks, requests the production CSID, and reads or sets the
 * storage folder. The pending and failed submission queue can be listed, retried, reported and
 * submitted in batches, and each invoice's QR and print info can be read.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IZatcaApiClient
{
    Task<ZatcaSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(ZatcaSettingsDto dto, CancellationToken ct = default);
    Task<ZatcaOnboardingStatusDto> GetOnboardingStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// replaceIssuedCertificates defaults to false, so a call without it does not ask for
    /// replacement.
    /// </summary>
    Task GenerateCsrAsync(bool replaceIssuedCertificates = false, CancellationToken ct = default);
    Task<string> GetStorageDirectoryAsync(CancellationToken ct = default);
    Task<ZatcaStorageChangeDto> SetStorageDirectoryAsync(string folder, CancellationToken ct = default);
    Task RequestComplianceCsidAsync(string otp, CancellationToken ct = default);
    Task<List<ZatcaComplianceCheckResultDto>> RunComplianceChecksAsync(CancellationToken ct = default);
    Task RequestProductionCsidAsync(CancellationToken ct = default);
    Task<List<ZatcaSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default);
    /// <summary>
    /// A queue item is identified by the pair of kind and submissionId, and the retry outcome comes
    /// back as a string.
    /// </summary>
    Task<string> RetrySubmissionAsync(string kind, int submissionId, CancellationToken ct = default);
    /// <summary>
    /// Both per-invoice lookups have nullable results, so callers must handle null for an invoice
    /// id.
    /// </summary>
    Task<string?> GetQrBase64ForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);
    Task<ZatcaInvoicePrintInfoDto?> GetInvoicePrintInfoAsync(int salesInvoiceId, CancellationToken ct = default);
    Task<int> ReportPendingAsync(CancellationToken ct = default);
    /// <summary>
    /// The batch call takes a read-only list of queue keys and returns a single ZatcaBatchResultDto
    /// for the whole list.
    /// </summary>
    Task<ZatcaBatchResultDto> SubmitBatchAsync(IReadOnlyList<ZatcaQueueKeyDto> items, CancellationToken ct = default);
}
