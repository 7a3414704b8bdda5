/*
 * Forwards optional-module queries and toggles to the application service. The list read awaits
 * the service and copies its result into a List to match the client interface's return type.
 */
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>IOptionalModuleApiClient backed directly by the application's OptionalModuleService.</summary>
public class DirectOptionalModuleApiClient : IOptionalModuleApiClient
{
    private readonly RetailPOS.Application.Services.IOptionalModuleService _service;

    public DirectOptionalModuleApiClient(RetailPOS.Application.Services.IOptionalModuleService service)
    {
        _service = service;
    }

    /// <summary>
    /// ToList creates a new list, so callers can change it without touching the service's
    /// collection.
    /// </summary>
    public async Task<List<RetailPOS.Application.DTOs.OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default)
        => (await _service.GetModulesAsync(ct)).ToList();

    /// <summary>
    /// moduleCode and the flag go through unchanged; the service decides what happens to unknown
    /// codes.
    /// </summary>
    public Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default)
        => _service.SetModuleEnabledAsync(moduleCode, isEnabled, ct);
}
