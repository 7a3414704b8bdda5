/*
 * Shows which permission modules are entitled, grouped as PermissionModuleGroups.Groups lists
 * them, and stores the choice as one comma-separated setting. The constructor starts a load that
 * rebuilds groups and rows from the stored value and gives each row and group a callback that
 * starts a save. Every save rewrites the whole list from the current row states, and the master
 * state is recomputed from the groups.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class ModuleEntitlementsViewModel : ObservableObject
{
    private const string SettingKey = "Licensing.EnabledModules";
    private readonly ISystemSettingsApiClient _settingsApi;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<ModuleEntitlementGroupViewModel> Groups { get; } = [];

    // Tri-state master: true = every module entitled, false = none, else indeterminate.
    // Two-way: clicking the master sets/clears every row at once (the "master checkbox").
    public bool? MasterEntitled
    {
        // Computed on every read: for group states true and null it returns null, and with no
        // groups loaded yet it reports false.
        get
        {
            if (Groups.Count == 0) return false;
            var states = Groups.Select(g => g.GroupEntitled).ToList();
            if (states.All(s => s == true)) return true;
            if (states.All(s => s == false)) return false;
            return null;
        }
        set
        {
            // An indeterminate value from the checkbox is ignored, so the master only ever turns
            // every row on or every row off.
            if (value is null) return;
            foreach (var group in Groups)
                foreach (var row in group.Rows)
                    row.SetSilently(value.Value);
            // The getter is computed, so the change is raised here by hand, and one save then
            // covers all rows.
            OnPropertyChanged(nameof(MasterEntitled));
            _ = SaveAsync();
        }
    }

    // Saves can be triggered by quick successive clicks, so two could otherwise overlap
    // on the shared API client. One gate serializes them.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ModuleEntitlementsViewModel(ISystemSettingsApiClient settingsApi)
    {
        _settingsApi = settingsApi;
        // Load is not awaited; LoadAsync catches its own errors into StatusMessage.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // An empty stored string is different from a missing one: it parses to an empty set,
            // so no row is entitled, and it is what SaveAsync writes when nothing is enabled. For
            // a value like "A,,B" the empty entry is dropped, and any name that is not a
            // PermissionModule member is skipped.
            var raw = await _settingsApi.GetValueAsync(SettingKey);
            // null = no entitlement row yet (fresh install) -> every module entitled.
            var entitled = raw is null
                ? null
                : raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => Enum.TryParse<PermissionModule>(s, out var m) ? (PermissionModule?)m : null)
                    .Where(m => m.HasValue).Select(m => m!.Value)
                    .ToHashSet();

            Groups.Clear();
            foreach (var (groupName, modules) in PermissionModuleGroups.Groups)
            {
                var rows = modules.Select(m => new ModuleEntitlementRowViewModel(
                    m, entitled is null || entitled.Contains(m), () => _ = SaveAsync())).ToList();
                var group = new ModuleEntitlementGroupViewModel(groupName, rows, () => _ = SaveAsync());
                // Re-raise group changes so that bindings to the computed master state refresh.
                group.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ModuleEntitlementGroupViewModel.GroupEntitled))
                        OnPropertyChanged(nameof(MasterEntitled));
                };
                Groups.Add(group);
            }

            OnPropertyChanged(nameof(MasterEntitled));
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load module entitlements: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Saves wait their turn at the gate; releasing it in finally means a failed save does not
        // block later ones.
        await _dbGate.WaitAsync();
        try
        {
            // Entitled modules are collected across all groups in display order and written by
            // enum name, so two ticked modules A and B give "A,B".
            var enabled = Groups.SelectMany(g => g.Rows)
                .Where(r => r.IsEntitled)
                .Select(r => r.Module)
                .ToList();
            // Empty = "no entitlements" (lock everything next login).
            var value = string.Join(",", enabled.Select(m => m.ToString()));
            await _settingsApi.SetValueAsync(SettingKey, value);
            StatusMessage = "Saved. Applies the next time an affected user logs in.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
        }
        finally
        {
            _dbGate.Release();
        }
    }
}
