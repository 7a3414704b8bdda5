using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One row in the Tax Compliance Modules grid. IsEnabled is bindable so the
/// grid's toggle checkbox can write back without an explicit Save button —
/// flipping it fires the parent VM's SetModuleEnabled handler immediately.
/// </summary>
public partial class TaxComplianceModuleRowViewModel : ObservableObject
{
    public string ProviderCode { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public bool IsAvailable { get; init; }

    /// <summary>
    /// Generated property raises PropertyChanged on every change, including the initial value set
    /// in the object initializer, before any handler is attached.
    /// </summary>
    [ObservableProperty] private bool isEnabled;

    /// <summary>Caption shown next to the toggle when the provider isn't built yet.</summary>
    public bool IsComingSoon => !IsAvailable;
}

/// <summary>
/// Drives the Administration → Tax Compliance Modules screen.
/// Each row's checkbox toggles the module on the server.
/// </summary>
public partial class TaxComplianceModulesViewModel : ObservableObject
{
    private readonly ITaxComplianceModuleApiClient _api;
    private readonly PermissionContext _permissions;

    /// <summary>True while a refused toggle is being rolled back, so the row's
    /// <c>IsEnabled.PropertyChanged</c> ignores the programmatic flip.</summary>
    private bool _suppressToggle;

    public ObservableCollection<TaxComplianceModuleRowViewModel> Modules { get; } = new();

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public TaxComplianceModulesViewModel(
        ITaxComplianceModuleApiClient api,
        PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // Fire-and-forget: the constructor returns before the list arrives, and load failures
        // surface only through StatusMessage.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var rows = await _api.GetModulesAsync();
            // Clearing before refilling keeps Refresh from duplicating rows; each new row gets its
            // own handler, and the old rows are dropped.
            Modules.Clear();
            foreach (var dto in rows)
            {
                var row = new TaxComplianceModuleRowViewModel
                {
                    ProviderCode = dto.ProviderCode,
                    DisplayName  = dto.DisplayName,
                    Country      = dto.Country,
                    IsAvailable  = dto.IsAvailable,
                    IsEnabled    = dto.IsEnabled,
                };
                // Handler is attached after the initializer, so loading the server's IsEnabled
                // value never triggers a toggle call.
                row.PropertyChanged += async (_, e) =>
                {
                    // The rollback assignment raises PropertyChanged synchronously, so this flag
                    // must be checked first or the undo would re-enter ToggleAsync.
                    if (_suppressToggle) return;
                    if (e.PropertyName == nameof(TaxComplianceModuleRowViewModel.IsEnabled))
                        await ToggleAsync(row);
                };
                Modules.Add(row);
            }
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load tax compliance modules: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleAsync(TaxComplianceModuleRowViewModel row)
    {
        // The check runs after the checkbox has already flipped, so a refusal has to undo the
        // visible change rather than prevent it.
        if (!_permissions.CanEdit(PermissionModule.SytemSetting))
        {
            StatusMessage = "You don't have permission to change tax compliance modules.";
            _suppressToggle = true;
            // Inverting restores the value from before the user's click, because only a single
            // flip has happened since then.
            row.IsEnabled = !row.IsEnabled;   // roll the UI back
            _suppressToggle = false;
            return;
        }
        try
        {
            // Sends the value the checkbox now shows.
            await _api.SetModuleEnabledAsync(row.ProviderCode, row.IsEnabled);
            StatusMessage = $"{row.DisplayName} is now {(row.IsEnabled ? "ON" : "OFF")}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not update: {ex.Message}";
            _suppressToggle = true;
            row.IsEnabled = !row.IsEnabled;   // roll the UI back
            _suppressToggle = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();
}
