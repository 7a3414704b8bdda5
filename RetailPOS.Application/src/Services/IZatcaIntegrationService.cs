using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Saudi Fatoora / ZATCA Phase 2 integration surface
/// — Settings POCO, onboarding, compliance/production CSID lifecycle,
/// submission queue management, and UBL XML + TLV QR generation. Generates and signs
/// ONLY; never transmits to ZATCA production.
/// </summary>
public interface IZatcaIntegrationService
{
    /// <summary>
    /// Reads the stored ZATCA configuration.
    /// </summary>
    Task<ZatcaSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves the ZATCA configuration.
    /// </summary>
    Task SaveSettingsAsync(ZatcaSettingsDto dto, CancellationToken ct = default);
    /// <summary>
    /// The onboarding stage, including the last compliance CSID error, if any.
    /// </summary>
    Task<ZatcaOnboardingStatusDto> GetOnboardingStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates the CSR that RequestComplianceCsidAsync needs; passing true replaces certificates
    /// that were already issued.
    /// </summary>
    Task GenerateCsrAsync(bool replaceIssuedCertificates = false, CancellationToken ct = default);

    /// <summary>The effective root every certificate path field is currently resolved
    /// against — the configured default (<c>%ProgramData%\RetailPOS\ZATCA</c>)
    /// when no override is set, otherwise whatever folder an earlier
    /// <see cref="SetStorageDirectoryAsync"/> moved it to.</summary>
    Task<string> GetStorageDirectoryAsync(CancellationToken ct = default);

    /// <summary>Re-points ZATCA certificate storage at <paramref name="folder"/>:
    /// probe-tests it, copies whatever's there already into it, rewrites every stored path
    /// field under the new root, clears the in-memory CCSID challenge so a stale one can
    /// never be reused against a brand-new CSR — all atomically from the caller's view.
    /// Throws rather than silently switching roots for a folder it couldn't create or wasn't
    /// actually able to write to. Allowed regardless of <see cref="ZatcaModeTransitionService"/>'s
    /// block list — this does not change which server the integration talks to.</summary>
    Task<ZatcaStorageChangeDto> SetStorageDirectoryAsync(string folder, CancellationToken ct = default);

    /// <summary>Uploads the 6-digit OTP from portal.zatca.gov.sa and immediately exchanges the
    /// ephemeral CCSID — one stored secret (the ICV), one best-effort call. A failure to
    /// obtain the compliance CSID returns normally too, not an exception: <see cref="ZatcaOnboardingStatusDto"/>'s
    /// <c>LastComplianceCsidError</c>/<c>LastComplianceCsidErrorAtUtc</c> carry what happened —
    /// the desktop's own POCO API never hard-fails on ZATCA's availability. Throws only if
    /// CSR generation itself failed locally, or the submitted OTP was rejected outright (HTTP 401).</summary>
    Task RequestComplianceCsidAsync(string otp, CancellationToken ct = default);

    /// <summary>Submit-time compliance checks.</summary>
    Task<IReadOnlyList<ZatcaComplianceCheckResultDto>> RunComplianceChecksAsync(CancellationToken ct = default);

    /// <summary>Exchanges a passing compliance run for the production CSID, saves it, marks onboarding Active.</summary>
    Task RequestProductionCsidAsync(CancellationToken ct = default);

    /// <summary>Most-recent N pending/failed submission rows, sales AND credit-note, sorted oldest first.</summary>
    Task<IReadOnlyList<ZatcaSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default);
    /// <summary>
    /// Retries one queue row; kind says which submission table the id belongs to, since sales and
    /// credit-note rows have separate ids.
    /// </summary>
    Task<string> RetrySubmissionAsync(string kind, int submissionId, CancellationToken ct = default);

    /// <summary>
    /// Queues a sales return's credit note and returns the message for the user.
    /// </summary>
    Task<string> SubmitCreditNoteAsync(int salesReturnId, CancellationToken ct = default);

    /// <summary>
    /// Base64 QR image for printing on the invoice.
    /// </summary>
    Task<string> GetQrBase64ForInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>Everything <c>RetailPOS.WPF/ViewModels/Sales/SellingScreenViewModel</c>'s
    /// print step needs for one just-saved invoice in one call.</summary>
    Task<ZatcaInvoicePrintInfoDto?> GetInvoicePrintInfoAsync(int salesInvoiceId, CancellationToken ct = default);

    /// <summary>Real, readable count of <c>ZatcaSubmission</c> +
    /// <c>ZatchaCreditNoteSubmission</c> rows awaiting submission.</summary>
    Task<int> ReportPendingAsync(CancellationToken ct = default);

    /// <summary>Synchronously submits the given <c>ZatcaSubmission</c>/<c>ZatchaCreditNoteSubmission</c>
    /// rows through the same per-row path <c>ZatcaRetryEngine.ProcessBatchAsync</c> uses — the
    /// comma-joined batch the warning dialog consumes. Never throws into the caller.</summary>
    Task<ZatcaBatchResultDto> SubmitBatchAsync(IReadOnlyList<ZatcaQueueKeyDto> items, CancellationToken ct = default);
}
