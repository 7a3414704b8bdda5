using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class UserManagementViewModel : ObservableObject
{
    private readonly IUserManagementApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private const int MinPasswordLength = 6;

    private readonly IRolePermissionApiClient _permissionApi;

    /// <summary>IDs of the roles the logged-in user may assign (those offered in
    /// <see cref="RoleOptions"/>). <c>null</c> = everything allowed.</summary>
    private HashSet<int>? _allowedRoleIds;

    /// <summary>Names of the roles the logged-in user can see/assign. Replaced as a whole (not
    /// mutated) by <see cref="InitializeAsync"/>. Starts empty (not <c>null</c>) so a load that
    /// runs before the roles have arrived just shows an empty grid instead of crashing.</summary>
    private HashSet<string> _allowedRoleNames =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Serializes every <see cref="RunExclusiveAsync"/> call — loads, saves, resets,
    /// deactivations, photo changes — so no two of them run at the same time.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<UserListItemDto> Users { get; } = new();
    public ObservableCollection<RoleDto> RoleOptions { get; } = new();

    [ObservableProperty]
    private UserListItemDto? selectedUser;

    [ObservableProperty]
    private int? editId;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string fullName = string.Empty;

    [ObservableProperty]
    private string? email;

    [ObservableProperty]
    private RoleDto? selectedRole;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private bool isBusy;

    // A save that changes 'isActive' from true to false (a deactivation) needs a modal
    // confirmation before it is sent. Any other save (editing name/role, reactivating an
    // account) doesn't.
    private bool _originalIsActive = true;

    public UserManagementViewModel(IUserManagementApiClient api, PermissionContext permissions, UserSessionService session, IRolePermissionApiClient permissionApi)
    {
        _permissionApi = permissionApi;
        _api = api;
        _permissions = permissions;
        _session = session;
        // Fire-and-forget: InitializeAsync catches its own exceptions and reports them in
        // StatusMessage. Commands that run before it finishes wait on _dbGate behind it.
        _ = InitializeAsync();
    }

    /// <summary>Runs an action while holding <see cref="_dbGate"/>.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Not reentrant. Code inside an operation must call the Core methods directly, never
        // LoadAsync or RunExclusiveAsync, or it will deadlock.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    /// <summary>Loads the roles the logged-in user may assign (which also limits the user list
    /// they see) and then the user grid. Any failure is shown as a status message.</summary>
    private async Task InitializeAsync()
    {
        await RunExclusiveAsync(async () =>
        {
            try
            {
                var roles = await _api.GetRolesAsync();
                // A null result means every role is allowed. The Contains calls below assume a
                // non-null set, so if it were null they would throw and the catch would turn it
                // into a status message.
                _allowedRoleIds = await PermissionCeiling.AllowedRoleIdsAsync(roles, _permissionApi, _permissions);
                // Built from the same filtered roles as RoleOptions. That way the grid filter in
                // LoadCoreAsync and the role picker always agree on which roles this user may see.
                _allowedRoleNames = roles
                    .Where(r => _allowedRoleIds.Contains(r.Id))
                    .Select(r => r.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                RoleOptions.Clear();
                foreach (var r in roles.Where(r => _allowedRoleIds.Contains(r.Id)))
                    RoleOptions.Add(r);

                await LoadCoreAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Could not load users/roles: {ex.Message}";
            }
        });
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var allUsers = await _api.GetUsersAsync();

        Users.Clear();
        // Only roles in _allowedRoleNames show up, and names are compared ignoring case. Until
        // InitializeAsync fills the set it is empty, so the grid stays empty unless the user is a
        // vendor super admin, who always sees every account.
        foreach (var u in allUsers.Where(u => _permissions.IsVendorSuperAdmin || _allowedRoleNames.Contains(u.RoleName)))
            Users.Add(u);
    }

    partial void OnSelectedUserChanged(UserListItemDto? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }

        EditId = value.Id;
        Username = value.Username;
        Password = string.Empty;
        FullName = value.FullName;
        Email = value.Email;
        // Matched by name because the list item carries only RoleName. If the user's role is
        // outside RoleOptions, this is null and Save will ask for a role before it goes through.
        SelectedRole = RoleOptions.FirstOrDefault(r => r.Name == value.RoleName);
        IsActive = value.IsActive;
        // Remembers the loaded state so that only a true-to-false change in SaveAsync triggers the
        // deactivation confirmation.
        _originalIsActive = value.IsActive;
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A double-click on Save fires twice; this guard stops the duplicate from being
        // issued at all before the first one finishes.
        if (IsBusy) return;
        // Permission is checked against the verb that matches the insert-vs-update branch
        // below (`EditId` null = a brand-new user, i.e. Add) — the selected role must also be
        // within the logged-in user's own rights.
        var editing = EditId is not null;
        var permissionAllowed = editing
            ? _permissions.CanEdit(PermissionModule.Users)
            : _permissions.CanAdd(PermissionModule.Users);
        if (!permissionAllowed)
        {
            StatusMessage = $"You don't have permission to {(editing ? "edit" : "add")} users.";
            return;
        }

        var role = SelectedRole;
        if (role is null || string.IsNullOrWhiteSpace(FullName))
        {
            StatusMessage = "Role and Full Name are required.";
            return;
        }
        // This is checked again at save time even though RoleOptions is already filtered.
        // SelectedRole can still hold a role from an older selection, and a null set means there
        // is no limit.
        if (_allowedRoleIds is not null && !_allowedRoleIds.Contains(role.Id))
        {
            StatusMessage = "You can only give a user a role that has no more rights than your own.";
            return;
        }

        // Deactivating an account gets its own modal confirmation — see _originalIsActive.
        if (EditId is not null && _originalIsActive && !IsActive)
        {
            if (!_permissions.CanDelete(PermissionModule.Users))
            {
                StatusMessage = "You don't have permission to deactivate users.";
                return;
            }

            // Checked before the confirmation dialog so it never shows at all
            // for this case — see DeactivateAsync for the other half of this guard.
            if (_session.UserId is not null && _session.UserId == EditId.Value)
            {
                StatusMessage = "You can't deactivate the account you're currently logged in as.";
                return;
            }

            var confirm = AppDialog.Show(
                $"This will deactivate \"{Username}\". They will no longer be able to log in. Continue?",
                "Confirm Deactivate",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;
        }

        if (EditId is null)
        {
            // Username and password are only needed on create. Updates never send them, and a
            // password change goes through Reset Password instead.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            {
                StatusMessage = "Username and Password are required for a new user.";
                return;
            }
            // For example, with MinPasswordLength 6, "abc12" (5 characters) is rejected and
            // "abc123" passes.
            if (Password.Length < MinPasswordLength)
            {
                StatusMessage = $"Password must be at least {MinPasswordLength} characters.";
                return;
            }
        }

        // The form fields are copied before awaiting the gate. A change in the UI while the save
        // waits for a load or another operation to finish can't alter what gets sent.
        var editId = EditId;
        var username = Username;
        var password = Password;
        var fullName = FullName;
        var email = Email;
        var isActive = IsActive;

        // IsBusy is set before waiting on the gate. The IsBusy checks at the top of each command
        // then drop repeat clicks while this one is queued or running.
        IsBusy = true;
        try
        {
            await RunExclusiveAsync(() => SaveCoreAsync(editId, username, password, fullName, email, role, isActive));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveCoreAsync(int? editId, string username, string password, string fullName, string? email, RoleDto role, bool isActive)
    {
        try
        {
            if (editId is { } id)
                await _api.UpdateUserAsync(id, new UpdateUserDto(fullName, email, role.Id, isActive));
            else
                await _api.CreateUserAsync(new CreateUserDto(username, password, fullName, email, role.Id, isActive));

            StatusMessage = "Saved successfully.";
            // ClearForm sets SelectedUser to null, and OnSelectedUserChanged clears the form
            // again, which is harmless.
            ClearForm();
            // Reloads inside the same gate hold, so the grid reflects the save before any queued
            // operation runs.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        if (IsBusy) return;
        if (!_permissions.CanEdit(PermissionModule.Users))
        {
            StatusMessage = "You don't have permission to reset passwords.";
            return;
        }
        if (EditId is null)
        {
            StatusMessage = "Select a user first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Password))
        {
            StatusMessage = "Type a new password in the Password field, then click Reset Password.";
            return;
        }
        if (Password.Length < MinPasswordLength)
        {
            StatusMessage = $"Password must be at least {MinPasswordLength} characters.";
            return;
        }

        var editId = EditId.Value;
        var password = Password;
        IsBusy = true;
        try
        {
            await RunExclusiveAsync(() => ResetPasswordCoreAsync(editId, password));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Uploads a new profile picture for the selected user, picked with
    /// <see cref="ProductImageHelper.PickAndEncodeImage"/>. If it's the logged-in account's own
    /// picture, <see cref="UserPhotoSignal"/> is raised as well.</summary>
    [RelayCommand]
    private Task ChoosePhotoAsync() => SetPhotoAsync(choose: true);

    [RelayCommand]
    private Task RemovePhotoAsync() => SetPhotoAsync(choose: false);

    private async Task SetPhotoAsync(bool choose)
    {
        if (IsBusy) return;
        // Removing/changing SOMEONE ELSE's profile picture needs the same Edit permission as
        // editing any other user; your OWN picture is always fine regardless.
        if (!_permissions.CanEdit(PermissionModule.Users) && EditId != _session.UserId)
        {
            StatusMessage = "You don't have permission to change users.";
            return;
        }
        if (EditId is not { } editId)
        {
            StatusMessage = "Select a user first.";
            return;
        }

        string? encoded = null;
        if (choose)
        {
            encoded = ProductImageHelper.PickAndEncodeImage();
            // A null result means the picker was cancelled. Removing a photo sends null on
            // purpose, which is why this return applies only when choosing.
            if (encoded is null) return; // cancelled the picker
        }

        IsBusy = true;
        try
        {
            await RunExclusiveAsync(async () =>
            {
                try
                {
                    await _api.SetUserPhotoAsync(editId, encoded);
                    StatusMessage = choose ? "Photo saved." : "Photo removed.";

                    // Signals only when the logged-in account changed its own photo, so other
                    // views can refresh the picture they show for the current user.
                    if (editId == _session.UserId)
                        UserPhotoSignal.Raise();
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Could not save the photo: {ex.Message}";
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ResetPasswordCoreAsync(int editId, string password)
    {
        try
        {
            await _api.ResetPasswordAsync(editId, password);
            // Clears the field only on success, so after a failed reset the typed password stays
            // for a retry.
            Password = string.Empty;
            StatusMessage = "Password reset.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Reset failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        if (IsBusy) return;
        // With no selection this returns silently, with no status message.
        if (EditId is null)
        {
            return;
        }
        if (!_permissions.CanDelete(PermissionModule.Users))
        {
            StatusMessage = "You don't have permission to deactivate users.";
            return;
        }

        // Block deactivating your own account. Checked BEFORE the confirmation dialog
        // so the dialog never pops up at all for this case.
        if (_session.UserId is not null && _session.UserId == EditId.Value)
        {
            StatusMessage = "You can't deactivate the account you're currently logged in as.";
            return;
        }

        // Deactivation needs a confirmation (see SaveAsync for the same guard on the other
        // save path that can deactivate).
        var confirm = AppDialog.Show(
            $"Deactivate \"{Username}\"? They will no longer be able to log in.",
            "Confirm Deactivate",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        var editId = EditId.Value;
        IsBusy = true;
        try
        {
            await RunExclusiveAsync(() => DeactivateCoreAsync(editId));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeactivateCoreAsync(int editId)
    {
        try
        {
            await _api.DeactivateUserAsync(editId);
            StatusMessage = "User deactivated.";
            ClearForm();
            // Reloads so the grid shows the new inactive state before the gate is released.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Deactivate failed: {ex.Message}";
        }
    }

    private void ClearForm()
    {
        EditId = null;
        Username = string.Empty;
        Password = string.Empty;
        FullName = string.Empty;
        Email = null;
        // Defaults to the first allowed role, or null if none are loaded yet.
        SelectedRole = RoleOptions.FirstOrDefault();
        IsActive = true;
        _originalIsActive = true;
        // Setting this last fires OnSelectedUserChanged with null, which calls ClearForm again.
        // The fields are already cleared, so the second pass changes nothing.
        SelectedUser = null;
    }
}
