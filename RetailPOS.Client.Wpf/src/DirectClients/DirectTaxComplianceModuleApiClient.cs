/*
 * Passes module listing and enable or disable requests straight to the tax compliance module
 * service, copying the module list into a new List.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

// In-process client for the unified tax-compliance module catalog —
// wraps ITaxComplianceModuleService.
public class DirectTaxComplianceModuleApiClient : ITaxComplianceModuleApiClient
{
    private readonly ITaxComplianceModuleService _service;

    public DirectTaxComplianceModuleApiClient(ITaxComplianceModuleService service)
    {
        _service = service;
    }

    public async Task<List<TaxComplianceModuleDto>> GetModulesAsync(CancellationToken ct = default)
    {
        var modules = await _service.GetModulesAsync(ct);
        return modules.ToList();
    }

    /// <summary>
    /// providerCode is forwarded without validation, so an empty or unknown code is left for the
    /// service to reject or accept.
    /// </summary>
    public Task SetModuleEnabledAsync(string providerCode, bool isEnabled, CancellationToken ct = default)
        => _service.SetModuleEnabledAsync(providerCode, isEnabled, ct);
}
