using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using System.Collections.ObjectModel;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// The Users &amp; Roles → Permissions sub-page — a matrix of every
/// permission-controllable feature against a chosen role, grouped by
/// area. The row set comes from the fixed PermissionModule enum,
/// narrowed by the tenant's entitlements (a vendor Super Admin skips
/// that check), by what the role may hold, and by the business type.
///
/// <para>Picking a role loads every module's rights in one call
/// (<see cref="LoadPermissionsAsync"/>).</para>
/// </summary>
public partial class RolePermissionsViewModel : ObservableObject
{
    private readonly IUserManagementApiClient _userApi;
    private readonly IRolePermissionApiClient _permissionApi;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly BusinessModeContext? _businessMode;

    public ObservableCollection<RoleDto> RoleOptions { get; } = [];

    [ObservableProperty] private RoleDto? selectedRole;
    // The COLUMN layout — one group per area, each carrying the role's
    // rights for the modules that area contains. Rebuilt whenever a role
    // is picked.
    public ObservableCollection<PermissionGroupViewModel> Groups { get; } = [];

    /// <summary>Universal master pin for the currently selected role —
    /// tick once and every area is granted in full; clear it and every
    /// area re-locks. Indeterminate while only some areas are on; off
    /// while there are no areas.</summary>
    public bool? MasterFullAccess
    {
        get
        {
            // With no groups the pin reads off rather than indeterminate, so an empty grid never
            // shows a half-ticked box.
            if (Groups.Count == 0) return false;
            var states = Groups.Select(g => g.GroupFullAccess).ToList();
            if (states.All(s => s == true)) return true;
            if (states.All(s => s == false)) return false;
            return null;
        }
        // A null coming back from the indeterminate checkbox state is ignored; only an explicit
        // tick or clear is pushed down to every group.
        set { if (value.HasValue) foreach (var g in Groups) g.GroupFullAccess = value; }
    }
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    /// <summary>Single-flight gate for the role-switch load and the
    /// rows' own saves, so only one call hits the shared pool at a
    /// time.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>Runs a pool-hitting <paramref name="operation"/> strictly
    /// one at a time, waiting (never dropping) if another is in flight.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Callers queue here rather than being rejected, so a role switch made while a row is
        // saving still runs once that save finishes.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    public RolePermissionsViewModel(
        IUserManagementApiClient userApi, IRolePermissionApiClient permissionApi,
        PermissionContext permissions, UserSessionService session,
        BusinessModeContext? businessMode = null)
    {
        _businessMode = businessMode;
        _userApi = userApi;
        _permissionApi = permissionApi;
        _permissions = permissions;
        _session = session;
        // Initialisation goes through the same gate as the loads, so the first role's permission
        // load waits until the role list is built.
        _ = RunExclusiveAsync(InitializeAsync); // see CustomerCreditViewModel — must not block the constructor
    }

    /// <summary>Read-only when the admin's own acting role can't "update"
    /// Role Permissions, or when the role shown is the admin's own.</summary>
    public bool IsGridReadOnly => !_permissions.CanEdit(PermissionModule.RolePermissions) || IsOwnRoleSelected;

    /// <summary>Whether the role picked in the dropdown is the one the
    /// current admin is signed in as (by name — same-named roles are the
    /// same contract). Locks the grid while true: an admin may not change
    /// their own role's permissions.
    /// EXEMPT: the signed-in VENDOR Super Admin.</summary>
    public bool IsOwnRoleSelected =>
        !_permissions.IsVendorSuperAdmin && SelectedRole is { } r
        && string.Equals(r.Name, _session.RoleName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Notice under the grid explaining the own-role lock.</summary>
    public bool ShowOwnRoleNotice => IsOwnRoleSelected;

    private async Task InitializeAsync()
    {
        try
        {
            var roles = await _userApi.GetRolesAsync();
            // Roles outside the acting user's ceiling are never offered, whatever the server
            // returned.
            var allowedRoleIds = await PermissionCeiling.AllowedRoleIdsAsync(roles, _permissionApi, _permissions);
            RoleOptions.Clear();
            foreach (var role in roles)
            {
                if (!allowedRoleIds.Contains(role.Id)) continue;
                // Only a Super Admin may see the Super Admin role.
                bool isSuperAdminRole = string.Equals(role.Name, "Super Admin", StringComparison.OrdinalIgnoreCase);
                // The Super Admin role is listed for a vendor Super Admin or for someone signed in
                // as Super Admin; everyone else never sees it.
                bool maySeeSuperAdmin = _permissions.IsVendorSuperAdmin
                    || string.Equals(_session.RoleName, "Super Admin", StringComparison.OrdinalIgnoreCase);
                if (!isSuperAdminRole || maySeeSuperAdmin)
                    RoleOptions.Add(role);
            }
            // Setting the first role fires OnSelectedRoleChanged, which queues the permission
            // load; an empty list leaves it null and no load runs.
            SelectedRole = RoleOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load roles: " + ex.Message;
        }
    }

    private async Task LoadPermissionsAsync()
    {
        // The role list can be empty or a role can be deselected; nothing loads and the existing
        // groups stay as they are.
        if (SelectedRole is null) return;

        IsBusy = true;
        try
        {
            var rows = (await _permissionApi.GetPermissionsForRoleAsync(SelectedRole.Id))
                .Select(row => new PermissionRowViewModel(
                    row, _permissionApi, RunExclusiveAsync, msg => StatusMessage = msg,
                    PermissionCeiling.For(_permissions, Enum.Parse<PermissionModule>(row.Module))))
                .ToList();
            // ToDictionary throws on a duplicate module row, which also ends up in the status
            // message.
            var rowsByModule = rows.ToDictionary(r => Enum.Parse<PermissionModule>(r.Module));

            Groups.Clear();
            foreach (var (title, modules) in PermissionModuleGroups.Groups)
            {
                var groupRows = modules
                    .Where(m => _permissions.IsVendorSuperAdmin || _permissions.IsModuleEntitled(m))
                    .Where(rowsByModule.ContainsKey)
                    .Where(m => RoleRules.MayHold(SelectedRole.Name, m))
                    .Where(m => m != PermissionModule.VendorPortal)
                    .Where(m => BusinessTypeRules.ModuleApplies(m, AppBrand.IsArabian, BusinessEdition.Locked, _businessMode?.CurrentType))
                    .Select(m => rowsByModule[m])
                    .Where(r => r.HasAnyCeiling)
                    .ToList();
                // Areas left with no visible modules are skipped, so no empty headers appear.
                if (groupRows.Count == 0) continue;

                var group = new PermissionGroupViewModel(title, groupRows);
                // Relays each area's pin change so the master pin recomputes between full reloads.
                group.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(PermissionGroupViewModel.GroupFullAccess))
                        OnPropertyChanged(nameof(MasterFullAccess));
                };
                Groups.Add(group);
            }
            // Raised once after rebuilding, because Groups.Clear and Add do not notify
            // MasterFullAccess.
            OnPropertyChanged(nameof(MasterFullAccess));
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            Groups.Clear();
            OnPropertyChanged(nameof(MasterFullAccess));
            StatusMessage = "Could not load permissions for this role: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedRoleChanged(RoleDto? value)
    {
        // These three depend on SelectedRole but are plain computed properties, so they must be
        // raised by hand.
        OnPropertyChanged(nameof(IsGridReadOnly));
        OnPropertyChanged(nameof(IsOwnRoleSelected));
        OnPropertyChanged(nameof(ShowOwnRoleNotice));
        // Fire-and-forget through the gate: rapid switching queues loads in order, and the last
        // role picked is the last to load.
        _ = RunExclusiveAsync(LoadPermissionsAsync);
    }
}
