using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One module's row in the Module Entitlements grid: its checkbox and the module it stands for.
/// </summary>
public partial class ModuleEntitlementRowViewModel : ObservableObject
{
    private readonly Action _onToggled;
    /// <summary>
    /// True only inside SetSilently; the change still raises PropertyChanged, so the group's
    /// tri-state refreshes while the toggle callback is skipped.
    /// </summary>
    private bool _suppress;

    public PermissionModule Module { get; }
    public string DisplayName { get; }

    [ObservableProperty]
    private bool isEntitled;

    public ModuleEntitlementRowViewModel(PermissionModule module, bool isEntitled, Action onToggled)
    {
        Module = module;
        DisplayName = module.ToString();
        // Assigned to the field, not the property, so constructing a row neither raises change
        // notifications nor calls the toggle callback.
        this.isEntitled = isEntitled;
        _onToggled = onToggled;
    }

    /// <summary>
    /// Sets the value without firing OnToggled - used by the group's bulk select-all/clear, so that one
    /// checkbox click doesn't trigger a separate toggle notification for every row.
    /// </summary>
    public void SetSilently(bool value)
    {
        _suppress = true;
        IsEntitled = value;
        _suppress = false;
    }

    partial void OnIsEntitledChanged(bool value)
    {
        if (_suppress) return;
        _onToggled();
    }
}

/// <summary>
/// One department/group's header checkbox and its child rows. Its tri-state value is derived purely from
/// its rows: every child ticked -> checked, none ticked -> unchecked, some ticked -> indeterminate. Only an
/// explicit set of True or False from the user (never Indeterminate) drives the children.
/// </summary>
public partial class ModuleEntitlementGroupViewModel : ObservableObject
{
    private readonly Action _onToggled;

    public string GroupName { get; }
    public ObservableCollection<ModuleEntitlementRowViewModel> Rows { get; }

    public ModuleEntitlementGroupViewModel(string groupName, IEnumerable<ModuleEntitlementRowViewModel> rows, Action onToggled)
    {
        GroupName = groupName;
        Rows = new ObservableCollection<ModuleEntitlementRowViewModel>(rows);
        _onToggled = onToggled;

        // Every row change, silent or not, re-raises GroupEntitled so the header box follows
        // individual clicks.
        foreach (var row in Rows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ModuleEntitlementRowViewModel.IsEntitled))
                    OnPropertyChanged(nameof(GroupEntitled));
            };
    }

    /// <summary>
    /// Tri-state: true = every row entitled, false = none (or no rows), null = partially.
    /// Setting anything except null pushes that value down into every child row.
    /// </summary>
    public bool? GroupEntitled
    {
        // Example: 3 rows with 2 ticked gives null (indeterminate); 0 rows gives false rather than
        // true, even though All would be vacuously true.
        get => Rows.Count == 0 ? false : Rows.All(r => r.IsEntitled) ? true : Rows.All(r => !r.IsEntitled) ? false : null;
        set
        {
            // A null set, such as a checkbox cycling into indeterminate, is ignored, leaving the
            // children unchanged.
            if (!value.HasValue) return;
            foreach (var row in Rows)
                row.SetSilently(value.Value);
            // Raised explicitly so the header updates even when no row value actually changed.
            OnPropertyChanged(nameof(GroupEntitled));
            // Called once for the whole group, since every row was set silently.
            _onToggled();
        }
    }
}
