/*
 * Lists optional modules from the API and saves each on/off switch as the user flips it. Loads,
 * reloads and each toggle's save all pass through one semaphore in RunExclusiveAsync, so they run
 * one at a time. A toggle that lacks edit permission or fails to save is flipped back while
 * _suppressToggle is set, so the revert itself starts no new save.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class OptionalModulesViewModel : ObservableObject
{
    private readonly IOptionalModuleApiClient _api;
    private readonly ProductionModuleContext _productionModule;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Set only around a flip-back; while it is true, the row handlers skip their save.
    /// </summary>
    private bool _suppressToggle;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<OptionalModuleRowViewModel> Modules { get; } = [];

    // Every async operation below can be re-run while a prior one is still awaiting
    // (a fast on/off flip fires two SetModuleEnabledAsync calls, and a reload can race an
    // in-flight toggle), so two could otherwise overlap on the shared API client.
    // One gate serializes them.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public OptionalModulesViewModel(IOptionalModuleApiClient api, ProductionModuleContext productionModule,
        PermissionContext permissions)
    {
        _api = api;
        _productionModule = productionModule;
        _permissions = permissions;
        _ = LoadAsync();
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so that a failing operation cannot leave the gate held.
            _dbGate.Release();
        }
    }

    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var modules = await _api.GetModulesAsync();
            Modules.Clear();
            foreach (var m in modules)
            {
                // IsEnabled is set in the initializer before the handler below is attached, so
                // loading a row starts no save.
                var row = new OptionalModuleRowViewModel
                {
                    ModuleCode = m.ModuleCode,
                    DisplayName = m.DisplayName,
                    Description = m.Description,
                    IsAvailable = m.IsAvailable,
                    IsEnabled = m.IsEnabled
                };
                row.PropertyChanged += async (_, e) =>
                {
                    if (e.PropertyName != nameof(OptionalModuleRowViewModel.IsEnabled) || _suppressToggle) return;
                    // The row already holds its new value before the gate is taken;
                    // ToggleCoreAsync reads row.IsEnabled only once it gets to run.
                    await RunExclusiveAsync(() => ToggleCoreAsync(row));
                };
                Modules.Add(row);
            }
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load optional modules: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleCoreAsync(OptionalModuleRowViewModel row)
    {
        if (!_permissions.CanEdit(PermissionModule.OptionalModules))
        {
            StatusMessage = "You don't have permission to change optional modules.";
            // Revert.
            _suppressToggle = true;
            // Flip back to the state from before the click; the flag makes the row handler ignore
            // this change.
            row.IsEnabled = !row.IsEnabled;
            _suppressToggle = false;
            return;
        }

        try
        {
            await _api.SetModuleEnabledAsync(row.ModuleCode, row.IsEnabled);
            StatusMessage = $"{row.DisplayName} is now {(row.IsEnabled ? "ON" : "OFF")}.";
            // Keep the session's production flag in step with the saved setting.
            if (row.ModuleCode == "Production")
                _productionModule.IsEnabled = row.IsEnabled;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not update: {ex.Message}";
            // A failed save is reverted the same way, so the row shows its state from before the
            // flip.
            _suppressToggle = true;
            row.IsEnabled = !row.IsEnabled;
            _suppressToggle = false;
        }
    }

    /// <summary>
    /// The toolkit generates RefreshCommand from this method, and the reload waits behind any save
    /// still in progress.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();
}
