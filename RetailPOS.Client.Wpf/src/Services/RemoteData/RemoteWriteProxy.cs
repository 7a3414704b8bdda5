/*
 * Wraps API client interfaces in a DispatchProxy that decides per call whether to forward it,
 * refuse it, or queue it in the RemoteOutbox. Invoke looks the method up in RemoteEntryCatalog,
 * checks the cached RemotePolicy, and queues allowed mutations as RemoteCommands. Queued calls get
 * an already completed task, with a placeholder result for Task<T> methods. AddRemoteLaptopProxies
 * swaps every matching service registration for a factory that builds the real client and wraps
 * it.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// Remote laptop only: replaces every IxxxApiClient with a proxy that puts recognized mutations into the
/// outbox (see RemoteEntryCatalog) and passes every other method to the wrapped client. Reads and
/// calls of local-only clients always stay local. Unknown mutations are refused.
/// </summary>
public class RemoteWriteProxy : DispatchProxy
{
    private object? _inner;
    private Type? _iface;
    private RemoteOutbox? _outbox;
    private UserSessionService? _session;
    private RemotePolicyCache? _policy;

    /// <summary>
    /// Message for an Add/Edit/Delete that the shop does not allow from remote PCs (kind, action); can be replaced.
    /// </summary>
    public static Func<string, string, string> NotAllowedMessage { get; set; } = (kind, action) =>
        $"The shop does not allow this from remote PCs ({kind}, {action}). The owner can change that on the shop PC: Settings > Remote Data Entry.";
    /// <summary>Message for calls that can only be done at the shop PC.</summary>
    public static Func<string> OnlyAtShopMessage { get; set; } = () =>
        "On a remote laptop this is done at the shop PC. Your entries for the shop are purchases, payments, expenses, vouchers, accounts, products and stock.";

    /// <summary>Fake open-shift id handed to remote laptops so their screens let them sell (IShiftApiClient only).</summary>
    public const int RemoteShiftId = -999999;

    /// <summary>
    /// DispatchProxy.Create builds the proxy type; the fields are filled right after, so Invoke
    /// expects them set.
    /// </summary>
    public static object Create(Type iface, object inner, RemoteOutbox outbox, UserSessionService session, RemotePolicyCache? policy = null)
    {
        var proxy = (RemoteWriteProxy)Create(iface, typeof(RemoteWriteProxy));
        proxy._inner = inner; proxy._iface = iface; proxy._outbox = outbox; proxy._session = session; proxy._policy = policy;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method is null) throw new ArgumentNullException(nameof(method));
        // With Sales allowed, a remote laptop gets a fake shift id so its sales screens accept the sale;
        // the sale itself is then queued below.
        if (_iface == typeof(IShiftApiClient) && method.Name == nameof(IShiftApiClient.GetOpenShiftIdForTerminalAsync)
            && _policy?.Current.IsAllowed(RemoteGroup.Sales, RemoteAction.Add) == true)
            return Task.FromResult<int?>(RemoteShiftId);
        // A null entry means the method is not a recognized mutation.
        var entry = RemoteEntryCatalog.Find(_iface!, method.Name);
        // The shop owner can switch each Add/Edit/Delete per group.
        if (entry is not null && _policy is not null && !_policy.Current.IsAllowed(entry.Group, entry.Action))
            return Faulted(method.ReturnType, new RemoteOnlyAtShopException(NotAllowedMessage(entry.Kind, entry.Action.ToString())));
        if (entry is null)
        {
            // Passed through: any call on a local-only client, read-style method names, and
            // methods not returning a Task. Any other async call fails with the shop-only message.
            if (RemoteEntryCatalog.LocalOnly.Contains(_iface!) || RemoteEntryCatalog.IsRead(method.Name) || !IsAsync(method)) return Call(method, args);
            return Faulted(method.ReturnType, new RemoteOnlyAtShopException(OnlyAtShopMessage()));
        }
        var returnType = method.ReturnType;
        // Plain Task methods queue without a temporary id; for Task<T> the generic helper below is
        // built for T by reflection so it can return a Task<T>.
        if (returnType == typeof(Task)) return QueueAsync(entry, method, args);
        var resultType = returnType.GetGenericArguments()[0];
        return typeof(RemoteWriteProxy).GetMethod(nameof(QueueTypedAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(resultType).Invoke(this, [entry, method, args])!;
    }

    private static bool IsAsync(MethodInfo m) => typeof(Task).IsAssignableFrom(m.ReturnType);

    private object? Call(MethodInfo method, object?[]? args)
    {
        // Reflection wraps exceptions from the real client; rethrowing the inner one through
        // ExceptionDispatchInfo keeps its original stack trace.
        try { return method.Invoke(_inner, args); }
        catch (TargetInvocationException tie) when (tie.InnerException is { } inner) { ExceptionDispatchInfo.Capture(inner).Throw(); throw; }
    }

    private static object? Faulted(Type returnType, Exception ex)
    {
        if (returnType == typeof(Task)) return Task.FromException(ex);
        // Finds the generic Task.FromException<T> overload to build a faulted Task<T> for the
        // method's result type.
        var faultedMethod = typeof(Task).GetMethod(nameof(Task.FromException), 1, [typeof(Exception)])!
            .MakeGenericMethod(returnType.GetGenericArguments()[0]);
        return faultedMethod.Invoke(null, [ex]);
    }

    private OutboxItem Queue(RemoteEntry entry, MethodInfo method, object?[]? args, bool needsTempId)
    {
        // Requires a signed-in user with an id above zero, since the command records who entered
        // it.
        if (_session!.UserId is not > 0) throw new RemoteOnlyAtShopException("Sign in with your own user to send entries to the shop.");
        // A fresh GUID per call becomes the Idem that the outbox and later MarkSent use to find
        // this row.
        var cmd = new RemoteCommand
        {
            Idem = Guid.NewGuid().ToString("N"), Interface = _iface!.Name, Method = method.Name,
            Args = RemoteCodec.CaptureArgs(method, args),
            UserId = _session.UserId.Value, UserName = _session.FullName, CreatedUtc = DateTime.UtcNow,
            Summary = RemoteCodec.Summarize(args), AppVersion = typeof(RemoteWriteProxy).Assembly.GetName().Version?.ToString(),
        };
        var item = _outbox!.Add(cmd, entry, needsTempId);
        RemoteDataSignals.RaiseQueued(item);
        return item;
    }

    private Task QueueAsync(RemoteEntry entry, MethodInfo method, object?[]? args)
    {
        // Errors from queuing come back as a faulted task instead of being thrown from the call.
        try { Queue(entry, method, args, false); return Task.CompletedTask; }
        catch (Exception ex) { return Task.FromException(ex); }
    }

    private Task<T> QueueTypedAsync<T>(RemoteEntry entry, MethodInfo method, object?[]? args)
    {
        try
        {
            // Only Add calls reserve a temporary id; for other actions the placeholder gets 0.
            var item = Queue(entry, method, args, entry.Action == RemoteAction.Add);
            return Task.FromResult((T)RemotePlaceholder.Make(typeof(T), item.TempId ?? 0, args));
        }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }
}

public static class RemoteWriteProxyRegistration
{
    /// <summary>
    /// Registers the outbox and policy cache as singletons, then replaces every interface
    /// registration in the API client namespace whose name ends in "ApiClient".
    /// </summary>
    public static IServiceCollection AddRemoteLaptopProxies(this IServiceCollection services, string outboxPath)
    {
        services.AddSingleton(_ => new RemoteOutbox(outboxPath));
        services.AddSingleton(sp => new RemotePolicyCache(sp.GetRequiredService<IServiceScopeFactory>()));
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            var t = d.ServiceType;
            if (!t.IsInterface || t.Namespace != "RetailPOS.Client.Core.ApiClient" || !t.Name.EndsWith("ApiClient", StringComparison.Ordinal)) continue;
            var impl = d.ImplementationType;
            // The wrapped client is built the way the old descriptor did: from its implementation
            // type, its factory or its fixed instance. A registration with none of these throws at
            // once.
            var make = impl is not null ? (IServiceProvider sp) => ActivatorUtilities.CreateInstance(sp, impl)
                : d.ImplementationFactory ?? (d.ImplementationInstance is { } inst ? (IServiceProvider _) => inst : throw new InvalidOperationException("Cannot wrap " + t.Name));
            // The new descriptor keeps the old lifetime, so scoped or transient clients get a new
            // proxy each time as before.
            services[i] = new ServiceDescriptor(t, sp => RemoteWriteProxy.Create(t, make(sp), sp.GetRequiredService<RemoteOutbox>(), sp.GetRequiredService<UserSessionService>(), sp.GetRequiredService<RemotePolicyCache>()), d.Lifetime);
        }
        return services;
    }
}
