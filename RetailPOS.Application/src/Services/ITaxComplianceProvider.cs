namespace RetailPOS.Application.Services;

/// <summary>
/// One e-invoicing authority's integration — ZATCA Phase 2 today, KSA e-invoice
/// XML next. Returns the provider's <b>own</b> per-invoice submission-queue id
/// (<c>ZatcaSubmission.Id</c>/<c>KsaEinvoiceSubmission.Id</c>); <c>TaxComplianceProviderRegistry</c>
/// namespaces it with the provider code before handing it to <c>BillingHookRegistry</c>, so
/// <see cref="Infrastructure.Services.ZatcaRetryEngine"/> can route a drain row back to the
/// one provider that originally queued it.
/// </summary>
public interface ITaxComplianceProvider
{
    /// <summary>"ZATCA" or "KSA_EINV" — the prefix <c>TaxComplianceProviderRegistry</c> adds
    /// to this provider's returned submission id, and what <c>ISystemSettingsService</c> keys
    /// this provider's enabled flag under.</summary>
    string ProviderCode { get; }

    /// <param name="salesInvoiceId">The committed sales invoice — shaped as the hook's "tariff"
    /// because that's all <c>BillingHookRegistry</c>'s own signature carries (shared with
    /// restaurant Table Billing) — terminal code/serial are derived from this
    /// same id, never from a separate argument.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>This provider's own queue-row id for the newly inserted submission row.</returns>
    Task<string> SubmitInvoiceAsync(int salesInvoiceId, CancellationToken ct = default);
}
