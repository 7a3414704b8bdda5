/*
 * Keeps the parsed policy for 30 seconds and rereads the setting through a new DI scope after
 * that. The cache is also cleared after each copy cycle.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Small TTL cache for the policy (read on every proxied call).</summary>
public sealed class RemotePolicyCache
{
    private readonly IServiceScopeFactory _scopes;
    private RemotePolicy? _policy;
    private DateTime _readUtc;
    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(30);
    public RemotePolicyCache(IServiceScopeFactory scopes) { _scopes = scopes; RemoteDataSignals.CopyUpdated += () => _policy = null; }

    public RemotePolicy Current
    {
        get
        {
            if (_policy is { } p && DateTime.UtcNow - _readUtc < Keep) return p;
            try
            {
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<RetailPOS.Infrastructure.Persistence.RetailPosDbContext>();
                p = RemotePolicy.Parse(db.SystemSettings.AsNoTracking().Where(s => s.Key == RemotePolicy.Setting).Select(s => s.Value).FirstOrDefault());
            }
            catch { p = _policy ?? RemotePolicy.Default; }
            _policy = p; _readUtc = DateTime.UtcNow;
            return p;
        }
    }
}
