/*
 * Lists tax compliance modules and switches one on or off, picking it by its provider code.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ITaxComplianceModuleApiClient
{
    Task<List<TaxComplianceModuleDto>> GetModulesAsync(CancellationToken ct = default);
    Task SetModuleEnabledAsync(string providerCode, bool isEnabled, CancellationToken ct = default);
}
