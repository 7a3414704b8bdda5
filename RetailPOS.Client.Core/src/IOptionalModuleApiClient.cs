/*
 * Lists optional modules and switches one on or off by its string module code.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IOptionalModuleApiClient
{
    Task<List<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default);
    Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default);
}
