namespace RetailPOS.Domain.Branding;

/// <summary>
/// The locked demo's enforcement switch, plus the limiter behind it.
///
/// Two ways to turn <see cref="IsActive"/> on, and both must route here — enforcement rail #1
/// checks it exactly once, in <c>TenantResolutionMiddleware</c>, and never again mid-chain (see
/// the RetailPOSEntities note on SafeGuard's class docs):
/// <list type="bullet">
///   <item>The <c>demo.example</c> host-pin in <c>TenantResolutionMiddleware</c>.</item>
///   <item>The approved-demo sign-in. <c>AuthService.DemoClaimPrincipal</c> issues a token the
///         middleware can't host-pin (it fires before the claim exists), so that principal flips
///         the switch itself. Only that place — anywhere else it would make the link
///         self-serve-bypassable.</item>
/// </list>
/// </summary>
public static class DemoMode
{
    /// <summary>
    /// Volatile, so a Set on one thread is seen by readers on other threads without a lock. It is
    /// one static flag for the whole process, not one per request.
    /// </summary>
    private static volatile bool _isActive;

    public static bool IsActive => _isActive;

    /// <summary>The sole caller of <see cref="Set"/> that is NOT the host-pinned request in
    /// <c>TenantResolutionMiddleware</c> is the approved-demo sign-in — see the class docs. Do not
    /// add a third.</summary>
    public static IDemoLimiter Limiter { get; set; } = null!;

    /// <summary>
    /// Nothing here clears the flag on its own. Only Set(false) turns the demo off.
    /// </summary>
    public static void Set(bool active) => _isActive = active;

    /// <summary>No-op outside the demo, so the service layer can call this unconditionally. Caps
    /// are keyed by <see cref="DemoModules"/> module names (plural noun groups — "Products",
    /// "SalesInvoices"), NOT URL segments or <c>EntityNoun</c>.</summary>
    public static void Check(string module, int amount = 1)
    {
        // The null-conditional keeps Check a no-op while no limiter is assigned, despite the null!
        // initializer.
        if (_isActive) Limiter?.Check(module, amount);
    }

    /// <summary>Counts usage. Same keys as <see cref="Check"/> — call it once the write commits,
    /// so the cap tracks real usage rather than half-finished shells.</summary>
    public static void Record(string module, int amount = 1)
    {
        // Call Check before the write and Record after it commits. A write that fails before
        // Record leaves the count unchanged.
        if (_isActive) Limiter?.Record(module, amount);
    }
}

/// <summary>Lives in Branding rather than Services only because Services already depends on
/// Branding (ConfigKeys) — DemoMode must sit BELOW its Api callers, and Domain is below both.
/// SqlDemoLimiter implements it in the Services tier. Usage counting is only honest because every
/// creation path through the locked demo is serialized by TenantResolutionMiddleware — see the
/// RetailPOSEntities note on SafeGuard's class docs.</summary>
public interface IDemoLimiter
{
    /// <summary>Admit one creation of a counted module. Role 18 R6: module names are
    /// <see cref="DemoModules"/> keys — plural noun groups (e.g. "Products",
    /// "SalesInvoices"), NOT URL segments or <c>EntityNoun</c>.</summary>
    void Check(string module, int amount = 1);

    /// <summary>Count one creation. Role 18 R6: <paramref name="module"/> must be a
    /// <see cref="DemoModules"/> key, not a URL segment or <c>EntityNoun</c>.</summary>
    void Record(string module, int amount = 1);
}
