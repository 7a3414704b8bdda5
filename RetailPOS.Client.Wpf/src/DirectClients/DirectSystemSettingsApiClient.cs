/*
 * Implements the system-settings client interface by reading and writing key/value settings
 * through the injected settings service. There is no caching here, so each call goes to the
 * service.
 */
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Direct (serverless) implementation of ISystemSettingsApiClient.
/// </summary>
public class DirectSystemSettingsApiClient : ISystemSettingsApiClient
{
    private readonly ISystemSettingsService _service;

    public DirectSystemSettingsApiClient(ISystemSettingsService service) { _service = service; }

    /// <summary>
    /// A missing key can come back as null through the nullable return type.
    /// </summary>
    public Task<string?> GetValueAsync(string key, CancellationToken ct = default)
        => _service.GetValueAsync(key, ct);

    public Task SetValueAsync(string key, string value, CancellationToken ct = default)
        => _service.SetValueAsync(key, value, ct);

    /// <summary>
    /// The dictionary is returned as the service produced it, with no copy.
    /// </summary>
    public Task<Dictionary<string, string>> GetAllAsync(CancellationToken ct = default)
        => _service.GetAllAsync(ct);
}
