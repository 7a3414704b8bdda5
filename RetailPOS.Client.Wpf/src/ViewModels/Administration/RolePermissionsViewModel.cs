using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One editable <see cref="PermissionRowDto"/>. Toggling any flag issues a
/// PUT to <c>/api/permissions/…</c> and, on failure, reverts the
/// flag and surfaces the API's message to the owning VM (API error
/// responses must never be swallowed silently).
/// </summary>
public partial class PermissionRowViewModel : ObservableObject
{
    private readonly IRolePermissionApiClient _api;
    private readonly Func<Func<Task>, Task> _runExclusive;
    private readonly Action<string> _reportStatus;
    private bool _suppressChangeHandling;

    // Role-permission ceiling: the most permissive per-module flags the
    // SELECTED user may hold in this module (PermissionCeiling.All = no
    // restriction).
    private readonly PermissionFlagsDto _ceiling;

    /// <summary>The last flag state the server is known to hold for this row — the revert target when a save fails.</summary>
    private PermissionFlagsDto _persisted;

    public PermissionRowViewModel(PermissionRowDto dto, IRolePermissionApiClient api,
        Func<Func<Task>, Task> runExclusive, Action<string> reportStatus,
        PermissionFlagsDto? ceiling = null)
    {
        // A null ceiling means every flag is available.
        _ceiling = ceiling ?? PermissionCeiling.All;
        _persisted = new PermissionFlagsDto(dto.CanView, dto.CanAdd, dto.CanEdit, dto.CanDelete,
            dto.CanApprove, dto.CanPrint, dto.CanExport, dto.FullAccess);
        _api = api;
        _runExclusive = runExclusive;
        _reportStatus = reportStatus;
        Id = dto.Id;
        RoleId = dto.RoleId;
        Module = dto.Module;
        // Assigning the backing fields bypasses the generated OnXChanged hooks, so building a row
        // never triggers a save.
        canView = dto.CanView;
        canAdd = dto.CanAdd;
        canEdit = dto.CanEdit;
        canDelete = dto.CanDelete;
        canApprove = dto.CanApprove;
        canPrint = dto.CanPrint;
        canExport = dto.CanExport;
        fullAccess = dto.FullAccess;
    }

    public int Id { get; }
    public int RoleId { get; }
    public string Module { get; }

    // Drives the header "all flags" checkbox; only available flags count.
    public bool AllFlagsOn =>
        (!MayView || CanView) && (!MayAdd || CanAdd) && (!MayEdit || CanEdit) && (!MayDelete || CanDelete) &&
        (!MayApprove || CanApprove) && (!MayPrint || CanPrint) && (!MayExport || CanExport) && (!MayFullAccess || FullAccess) && HasAnyCeiling;

    /// <summary>
    /// There is no HasAnyCeiling term here. For a row with no available flag, AllFlagsOff is true
    /// while AllFlagsOn is false, so such rows count as all-off in the group header.
    /// </summary>
    public bool AllFlagsOff =>
        (!MayView || !CanView) && (!MayAdd || !CanAdd) && (!MayEdit || !CanEdit) && (!MayDelete || !CanDelete) &&
        (!MayApprove || !CanApprove) && (!MayPrint || !CanPrint) && (!MayExport || !CanExport) && (!MayFullAccess || !FullAccess);

    // Refreshes the all-flags state on every single-flag toggle, then saves;
    // a failed save reverts the flag.
    private void HandleToggle(bool newValue, Action<bool> setter)
    {
        if (_suppressChangeHandling) return;
        RaiseAllFlagsChanged();
        // A bool toggle's previous value is always the opposite of the new one, so !newValue is
        // the revert target if the save fails.
        SaveAndHandleAsync(!newValue, setter);
    }

    private async Task SaveAndHandleAsync(bool previousValue, Action<bool> setter)
    {
        try
        {
            // Saves run through the owner's exclusive runner, so SaveAsync only runs while the
            // owner allows it. A failure from it lands in the catch below.
            await _runExclusive(SaveAsync);
            _reportStatus(null);
        }
        catch (Exception ex)
        {
            // Suppression stops the revert setter from re-entering HandleToggle, which would start
            // a second save for the rolled-back value.
            _suppressChangeHandling = true;
            setter(previousValue);
            _suppressChangeHandling = false;
            RaiseAllFlagsChanged();
            _reportStatus($"Could not update \"{Module}\" permissions: {ex.Message}");
        }
    }

    /// <summary>Bulk "check/uncheck all" toggle — sets every flag at once with a single save round trip.</summary>
    public void SetAllFlags(bool value)
    {
        // No available (ceilinged) flag → nothing the user may change; and the
        // "unchanged" guard is explicit per direction (all-on AND all-off) so
        // that a ceiling-reduced no-op (e.g. SetAllFlags(true) with only View
        // available) cannot slide past it and issue a save equal to the
        // persisted state.
        if (!HasAnyCeiling) return;
        // This returns early when every available flag already equals the requested value, so no
        // save is sent that matches the current state.
        if ((value && AllFlagsOn) || (!value && AllFlagsOff)) return;

        // This snapshots all eight flags before any change so a failed bulk save can restore the
        // exact prior state.
        var previous = (CanView, CanAdd, CanEdit, CanDelete, CanApprove, CanPrint, CanExport, FullAccess);
        // Without suppression each assignment below would fire its own toggle save. Up to eight
        // saves would replace the single bulk round trip.
        _suppressChangeHandling = true;
        // A ceilinged-out flag is not settable; set only the allowed ones.
        if (MayView) CanView = value;
        if (MayAdd) CanAdd = value;
        if (MayEdit) CanEdit = value;
        if (MayDelete) CanDelete = value;
        if (MayApprove) CanApprove = value;
        if (MayPrint) CanPrint = value;
        if (MayExport) CanExport = value;
        if (MayFullAccess) FullAccess = value;
        _suppressChangeHandling = false;
        // The per-flag handlers were suppressed and never raised this, so the header and group
        // state are refreshed once here.
        RaiseAllFlagsChanged();
        BulkSaveAndHandleAsync(previous);
    }

    private async Task BulkSaveAndHandleAsync((bool, bool, bool, bool, bool, bool, bool, bool) previous)
    {
        try
        {
            await _runExclusive(SaveAsync);
            _reportStatus(null);
        }
        catch (Exception ex)
        {
            // This keeps the restore assignments from each triggering a save of the rolled-back
            // values.
            _suppressChangeHandling = true;
            (CanView, CanAdd, CanEdit, CanDelete, CanApprove, CanPrint, CanExport, FullAccess) = previous;
            _suppressChangeHandling = false;
            RaiseAllFlagsChanged();
            _reportStatus($"Could not update \"{Module}\" permissions: {ex.Message}");
        }
    }

    private void RaiseAllFlagsChanged()
    {
        OnPropertyChanged(nameof(AllFlagsOn));
        OnPropertyChanged(nameof(AllFlagsOff));
    }

    /// <summary>
    /// Sends all eight flags, using the persisted value for every ceilinged
    /// (unavailable) flag so a flag the user may not change is resent as-is.
    /// </summary>
    private async Task SaveAsync()
    {
        // Only the available flags take the on-screen value. A ceilinged flag is resent from the
        // persisted state, so it stays as the server holds it even if the on-screen value differs.
        var dto = new UpdatePermissionDto(
            MayView ? CanView : _persisted.CanView,
            MayAdd ? CanAdd : _persisted.CanAdd,
            MayEdit ? CanEdit : _persisted.CanEdit,
            MayDelete ? CanDelete : _persisted.CanDelete,
            MayApprove ? CanApprove : _persisted.CanApprove,
            MayPrint ? CanPrint : _persisted.CanPrint,
            MayExport ? CanExport : _persisted.CanExport,
            MayFullAccess ? FullAccess : _persisted.FullAccess);
        // Enum.Parse throws if Module is not a PermissionModule member name. The caller's catch
        // then reverts the flag and reports the message like any failed save.
        await _api.UpdatePermissionAsync(RoleId, Enum.Parse<PermissionModule>(Module), dto);
        // The persisted state advances only after the API call returns without throwing. A failed
        // save leaves it at the last server-confirmed flags.
        _persisted = new PermissionFlagsDto(dto.CanView, dto.CanAdd, dto.CanEdit, dto.CanDelete,
            dto.CanApprove, dto.CanPrint, dto.CanExport, dto.FullAccess);
    }

    // The "Can …" columns. Each is ceilinged to the target user's module access
    // (a flag the user can never hold is not settable) and a toggle fires a
    // save to the server.
    [ObservableProperty] private bool canView;
    [ObservableProperty] private bool canAdd;
    [ObservableProperty] private bool canEdit;
    [ObservableProperty] private bool canDelete;
    [ObservableProperty] private bool canApprove;
    [ObservableProperty] private bool canPrint;
    [ObservableProperty] private bool canExport;
    [ObservableProperty] private bool fullAccess;

    /// <summary>The per-flag ceiling — whether this control is available (settable) for the target user's module access.</summary>
    public bool MayView => _ceiling.CanView;
    public bool MayAdd => _ceiling.CanAdd;
    public bool MayEdit => _ceiling.CanEdit;
    public bool MayDelete => _ceiling.CanDelete;
    public bool MayApprove => _ceiling.CanApprove;
    public bool MayPrint => _ceiling.CanPrint;
    public bool MayExport => _ceiling.CanExport;
    public bool MayFullAccess => _ceiling.FullAccess;

    /// <summary>
    /// True when this module has at least one available (ceilinged) toggle.
    /// </summary>
    public bool HasAnyCeiling => MayView || MayAdd || MayEdit || MayDelete || MayApprove || MayPrint || MayExport || MayFullAccess;

    partial void OnCanViewChanged(bool value) => HandleToggle(value, v => { CanView = v; });
    partial void OnCanAddChanged(bool value) => HandleToggle(value, v => { CanAdd = v; });
    partial void OnCanEditChanged(bool value) => HandleToggle(value, v => { CanEdit = v; });
    partial void OnCanDeleteChanged(bool value) => HandleToggle(value, v => { CanDelete = v; });
    partial void OnCanApproveChanged(bool value) => HandleToggle(value, v => { CanApprove = v; });
    partial void OnCanPrintChanged(bool value) => HandleToggle(value, v => { CanPrint = v; });
    partial void OnCanExportChanged(bool value) => HandleToggle(value, v => { CanExport = v; });
    partial void OnFullAccessChanged(bool value) => HandleToggle(value, v => { FullAccess = v; });
}

/// <summary>
/// A named group of <see cref="PermissionRowViewModel"/> rows.
/// </summary>
public class PermissionGroupViewModel : ObservableObject
{
    public string GroupName { get; }
    public ObservableCollection<PermissionRowViewModel> Rows { get; }

    public PermissionGroupViewModel(string groupName, IEnumerable<PermissionRowViewModel> rows)
    {
        GroupName = groupName;
        Rows = new ObservableCollection<PermissionRowViewModel>(rows);
        foreach (var row in Rows)
        {
            // Re-evaluate the group header whenever a row's all-flags state changes.
            row.PropertyChanged += (_, e) =>
            {
                // Only the two all-flags properties affect the header. Single-flag changes reach
                // it through the RaiseAllFlagsChanged call in HandleToggle.
                if (e.PropertyName is nameof(PermissionRowViewModel.AllFlagsOn) or nameof(PermissionRowViewModel.AllFlagsOff))
                    OnPropertyChanged(nameof(GroupFullAccess));
            };
        }
    }

    /// <summary>
    /// True when every row of this group has all its available flags on,
    /// false when all are off (or the group is empty), null when the group is
    /// partially granted — drives the group-header "grant/revoke all"
    /// checkbox's indeterminate state.
    /// </summary>
    public bool? GroupFullAccess
    {
        get
        {
            // An empty group reports false rather than true. Otherwise All() would return true for
            // it on both checks.
            if (Rows.Count == 0) return false;
            if (Rows.All(r => r.AllFlagsOn)) return true;
            if (Rows.All(r => r.AllFlagsOff)) return false;
            return null;
        }
        set
        {
            // The indeterminate (null) state comes from the checkbox cycling and is not a request.
            // Only true or false reach the rows.
            if (value == null) return;
            // Each row applies its own ceiling and no-op guard and saves separately. A failure in
            // one row reverts only that row.
            foreach (var row in Rows) row.SetAllFlags(value.Value);
        }
    }
}
