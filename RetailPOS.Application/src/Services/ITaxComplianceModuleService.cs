using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The e-invoicing provider modules (ZATCA, KSA e-invoice XML, ...) the shop has toggled on
/// or off. One flag per provider — at most one e-invoicing provider is meant to be enabled
/// at a time; <c>BillingHookRegistry</c>'s own gate handles the rest.
/// </summary>
public interface ITaxComplianceModuleService
{
    /// <summary>
    /// Every known provider together with its enabled flag.
    /// </summary>
    Task<IReadOnlyList<TaxComplianceModuleDto>> GetModulesAsync(CancellationToken ct = default);

    /// <summary>Upserts the provider's enabled flag. Disabling one doesn't stop an
    /// already-Pending <c>ZatcaSubmission</c> row from retrying — that's the engine's own job.</summary>
    Task SetModuleEnabledAsync(string providerCode, bool isEnabled, CancellationToken ct = default);

    /// <summary>Provider codes currently enabled — read by
    /// <c>SalesTariffHooks.ConfigureHooks</c> just before it registers a post-save hook.</summary>
    Task<IReadOnlyList<string>> GetEnabledProviderCodesAsync(CancellationToken ct = default);
}
