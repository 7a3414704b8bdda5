/*
 * Lists optional modules and switches one on or off by module code, forwarding each call to an
 * in-process IOptionalModuleService.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>In-process wrapper around <see cref="IOptionalModuleService"/>.</summary>
public class DirectOptionalModuleApiClient : IOptionalModuleApiClient
{
    private readonly IOptionalModuleService _service;

    public DirectOptionalModuleApiClient(IOptionalModuleService service) { _service = service; }

    /// <summary>
    /// The awaited service result is copied into a new List, so the caller can change it without
    /// affecting the service's sequence.
    /// </summary>
    public async Task<List<OptionalModuleDto>> GetModulesAsync(CancellationToken ct = default)
        => (await _service.GetModulesAsync(ct)).ToList();

    public Task SetModuleEnabledAsync(string moduleCode, bool isEnabled, CancellationToken ct = default)
        => _service.SetModuleEnabledAsync(moduleCode, isEnabled, ct);
}
