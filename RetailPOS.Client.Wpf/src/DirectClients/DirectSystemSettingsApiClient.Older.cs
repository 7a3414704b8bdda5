/*
 * Implements ISystemSettingsApiClient by passing reads and writes of key-value settings straight
 * to an ISystemSettingsService in the same process.
 */
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectSystemSettingsApiClient : ISystemSettingsApiClient
{
    private readonly ISystemSettingsService _service;

    public DirectSystemSettingsApiClient(ISystemSettingsService service)
    {
        _service = service;
    }

    public Task<string?> GetValueAsync(string key, CancellationToken ct = default) => _service.GetValueAsync(key, ct);
    public Task SetValueAsync(string key, string? value, CancellationToken ct = default) => _service.SetValueAsync(key, value, ct);
    /// <summary>
    /// Returns the service's task and dictionary without copying, unlike the list-returning clients
    /// that call ToList.
    /// </summary>
    public Task<Dictionary<string, string>> GetAllAsync(CancellationToken ct = default) => _service.GetAllAsync(ct);
}
