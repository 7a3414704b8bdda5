using Microsoft.Extensions.DependencyInjection;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// One call on a scoped client from a long-lived object: a scope of its own is opened for the
/// call and disposed with it, so the screen on display keeps its own scope.
/// </summary>
public static class ScopedCalls
{
    public static async Task<TResult> RunScopedAsync<TClient, TResult>(IServiceScopeFactory scopes,
        Func<TClient, Task<TResult>> call) where TClient : notnull
    {
        using var scope = scopes.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TClient>());
    }
}
