using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Per-module permission flags of the signed-in user, plus the modules the store is entitled
/// to use this session.
/// </summary>
public class PermissionContext
{
    private Dictionary<PermissionModule, PermissionFlagsDto> _permissions = new();
    private HashSet<PermissionModule>? _entitledModules;
    private bool _isVendorSuperAdmin;
    private readonly LicenseEnforcementContext _enforcement;

    public PermissionContext(LicenseEnforcementContext enforcement)
    {
        _enforcement = enforcement;
    }

    private bool BlockedByLicense => !_enforcement.AllowsNewTransactions;

    public void Load(Dictionary<PermissionModule, PermissionFlagsDto> permissions)
    {
        // The passed dictionary itself is kept, not a copy. Loading a normal user also clears any
        // earlier vendor super admin flag. Entitlements are left as they were.
        _permissions = permissions;
        _isVendorSuperAdmin = false;
    }

    /// <summary>Marks the session as the vendor super admin and clears the per-module
    /// permissions.</summary>
    public void LoadVendorSuperAdmin()
    {
        // The empty dictionary also makes IsDemoOwner false for this session.
        _permissions = new();
        _isVendorSuperAdmin = true;
    }

    /// <summary>
    /// Modules the signed-in store is actually entitled to use this session.
    /// null = not loaded yet = allow.
    /// </summary>
    public void LoadEntitlements(HashSet<PermissionModule> entitledModules)
        => _entitledModules = entitledModules;

    public bool IsVendorSuperAdmin => _isVendorSuperAdmin;

    /// <summary>True when this store is entitled to the module at all.</summary>
    public bool IsModuleEntitled(PermissionModule module) => IsEntitled(module);

    // ---- role-held action rights ----

    /// <summary>The module is open in this session AND the role carries View.</summary>
    public bool CanView(PermissionModule module)
        => _isVendorSuperAdmin || IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanView));

    /// <summary>
    /// View, print and export ignore the license lockout, so reading stays possible while new
    /// transactions are blocked. Because &amp;&amp; binds tighter than ||, the vendor super admin
    /// also skips the entitlement check.
    /// </summary>
    public bool CanPrint(PermissionModule module)
        => _isVendorSuperAdmin || IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanPrint));

    public bool CanExport(PermissionModule module)
        => _isVendorSuperAdmin || IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanExport));

    // ---- mutations - license lockout is a second, independent gate ----
    //
    // The vendor super admin is only limited by VendorMayMutate.

    public bool CanAdd(PermissionModule module)
        => _isVendorSuperAdmin
            ? VendorMayMutate(module)
            : !BlockedByLicense && IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanAdd));

    /// <summary>
    /// For the vendor super admin, neither entitlement nor role flags are checked; only
    /// VendorMayMutate applies.
    /// </summary>
    public bool CanEdit(PermissionModule module)
        => _isVendorSuperAdmin
            ? VendorMayMutate(module)
            : !BlockedByLicense && IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanEdit));

    public bool CanDelete(PermissionModule module)
        => _isVendorSuperAdmin
            ? VendorMayMutate(module)
            : !BlockedByLicense && IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanDelete));

    public bool CanApprove(PermissionModule module)
        => _isVendorSuperAdmin
            ? VendorMayMutate(module)
            : !BlockedByLicense && IsEntitled(module) && (Get(module) is { } p && (p.FullAccess || p.CanApprove));

    /// <summary>
    /// The vendor may mutate anything while the license allows new transactions, and only the
    /// technician modules once it does not.
    /// </summary>
    private bool VendorMayMutate(PermissionModule module) => !BlockedByLicense || TechnicianModules.Contains(module);

    /// <summary>
    /// These modules stay mutable for the vendor during a license lockout. SalespersonCommission is
    /// never entitled, so it is reachable here only through the vendor super admin bypass.
    /// </summary>
    private static readonly HashSet<PermissionModule> TechnicianModules = new()
    {
        PermissionModule.SalespersonCommission, PermissionModule.Roles,
        PermissionModule.LicenseManagement, PermissionModule.DatabaseSettings, PermissionModule.TableBackup,
        PermissionModule.Bundles, PermissionModule.SettingsTree, PermissionModule.PickupMove, PermissionModule.Currencies,
        PermissionModule.CurrencyDenomination, PermissionModule.Modules, PermissionModule.Users,
        PermissionModule.TablePermissions, PermissionModule.BarcodeTest, PermissionModule.Localization,
        PermissionModule.TableReminders, PermissionModule.TableHandPunch, PermissionModule.CalenderPickup,
        PermissionModule.DynamicScreens, PermissionModule.LoginCompleter,
    };

    /// <summary>Highest flags the signed-in user's own roles allow for this module - the ceiling
    /// a role manager's checkbox grid is limited to. Everything for the vendor super admin,
    /// nothing for a module this store hasn't been unlocked for.</summary>
    public PermissionFlagsDto CeilingFor(PermissionModule module)
    {
        // The vendor super admin's ceiling ignores entitlements as well.
        if (_isVendorSuperAdmin) return PermissionCeiling.All;
        // FullAccess is normalised to All, so the ceiling compares the same way as an expanded
        // grant.
        return IsEntitled(module) && _permissions.TryGetValue(module, out var p)
            ? (p.FullAccess ? PermissionCeiling.All : p)
            : PermissionCeiling.None;
    }

    /// <summary>
    /// This does not check entitlement; every caller gates it with IsEntitled itself.
    /// </summary>
    private PermissionFlagsDto? Get(PermissionModule module)
    {
        // In demo mode the owner gets full access over the modules that open in the demo.
        if (IsDemoOwner && RetailPOS.Domain.Security.OwnerPermissionDefaults.OpensInDemo(module))
            return PermissionCeiling.All;
        return _permissions.TryGetValue(module, out var p) ? p : null;
    }

    /// <summary>
    /// The demo owner is recognised by holding View or FullAccess on Users in the loaded
    /// permissions.
    /// </summary>
    private bool IsDemoOwner =>
        RetailPOS.Domain.Branding.DemoMode.IsActive
        && _permissions.TryGetValue(PermissionModule.Users, out var p) && (p.FullAccess || p.CanView);

    /// <summary>Null = entitlements not loaded yet - allow.</summary>
    private bool IsEntitled(PermissionModule module)
        => module != PermissionModule.SalespersonCommission && (_entitledModules is null || _entitledModules.Contains(module));
}
