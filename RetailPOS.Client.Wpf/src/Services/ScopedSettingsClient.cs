using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Settings access for singletons (theme, ribbon style, animation, telemetry, the shell). The
/// settings client is scoped, so each call opens its own scope and uses that scope's client.
/// </summary>
public sealed class ScopedSettingsClient : ISystemSettingsApiClient
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedSettingsClient(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>().GetValueAsync(key, ct);
    }

    public async Task SetValueAsync(string key, string value, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>().SetValueAsync(key, value, ct);
    }

    public async Task<Dictionary<string, string>> GetAllAsync(CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>().GetAllAsync(ct);
    }
}
