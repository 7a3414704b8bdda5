using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.Services;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// Configure product units (settings switchboard). The business applies a
/// preset or switches the unit features on or off here. Each switch saves the
/// moment it is changed and the shared unit context updates at once. The
/// one-time unit migration stays behind its own commands below.
/// </summary>
public partial class ProductUnitSettingsViewModel : ObservableObject
{
    private readonly IProductUnitApiClient _api;
    private readonly ProductUnitContext _context;
    private readonly PermissionContext _permissions;
    private bool _loading;

    [ObservableProperty] private bool packs;
    [ObservableProperty] private bool unitPrices;
    [ObservableProperty] private bool mixedQty;
    [ObservableProperty] private bool breakPack;
    [ObservableProperty] private bool purchaseSchemes;
    [ObservableProperty] private bool saleSchemes;
    [ObservableProperty] private bool weighed;
    [ObservableProperty] private bool variants;
    [ObservableProperty] private string? currentPreset;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? migrationSummary;

    public ObservableCollection<RetailPOS.Application.DTOs.UnitMigrationRowDto> MigrationRows { get; } = [];

    public ProductUnitSettingsViewModel(IProductUnitApiClient api, ProductUnitContext context,
        PermissionContext permissions, BusinessModeContext? businessMode = null)
    {
        _api = api;
        _context = context;
        _permissions = permissions;
        // Medical presets are offered only where the business shows pharmacy fields.
        var medical = businessMode?.ShowPharmacyFields == true;
        Presets = new ObservableCollection<UnitPresetRow>(
            ProductUnitFeatureRules.PresetNames
                .Where(n => medical || !MedicalFieldRules.IsMedicalUnitPreset(n))
                .Select(n => new UnitPresetRow(n, Text(PresetKey(n) + "Title", n), Text(PresetKey(n) + "Text", ""))));
        // The last known switches show at once. LoadAsync then replaces them with the server copy,
        // and it reports its own failures in StatusMessage.
        ApplyContext(_context.Saved);
        _ = LoadAsync();
    }

    /// <summary>Who may change the unit settings: unit permissions, or the vendor.</summary>
    private bool CanChange => _permissions.CanEdit(PermissionModule.ProductUnits) || _permissions.IsVendorSuperAdmin;

    /// <summary>A translated label, falling back to the English given.</summary>
    private static string Text(string key, string fallback)
    {
        var v = LocalizationService.Current?[key];
        // A lookup that returns the key itself counts as a missing translation.
        return string.IsNullOrEmpty(v) || v == key ? fallback : v;
    }

    /// <summary>The translation prefix of a preset name.</summary>
    private static string PresetKey(string name) => "Units.Preset" + name switch
    {
        "Simple shop" => "Simple",
        "Wholesale / distribution" => "Wholesale",
        "Grocery & weight" => "Grocery",
        "Pharmacy" => "Pharmacy",
        _ => "Fashion",
    };

    public ObservableCollection<UnitPresetRow> Presets { get; }

    /// <summary>
    /// True when this business may not use the packaging features. The screen
    /// shows the banner instead of the switches.
    /// </summary>
    public bool NotForThisBusiness => _context.NotForThisBusiness;

    /// <summary>Whether the pack switches and classification apply.</summary>
    public bool PacksOn => Packs;

    /// <summary>The switches as the screen shows them now.</summary>
    private ProductUnitFeaturesDto Current() => new(
        Packs, UnitPrices, MixedQty, BreakPack, PurchaseSchemes, SaleSchemes, Weighed, Variants,
        null);

    /// <summary>Puts a set of switches on the screen without saving them.</summary>
    private void ApplyContext(ProductUnitFeaturesDto f)
    {
        // While this is true, the property setters below still raise their changed handlers, but
        // SaveSwitchesAsync returns at once. This keeps loading or reverting the switches from
        // saving them again.
        _loading = true;
        Packs = f.Packs;
        UnitPrices = f.UnitPrices;
        MixedQty = f.MixedQty;
        BreakPack = f.BreakPack;
        PurchaseSchemes = f.PurchaseSchemes;
        SaleSchemes = f.SaleSchemes;
        Weighed = f.Weighed;
        Variants = f.Variants;
        CurrentPreset = f.Preset;
        _loading = false;
        // NotForThisBusiness reads the shared context, not a generated property, so its change
        // must be raised by hand after every load.
        OnPropertyChanged(nameof(NotForThisBusiness));
    }

    private async Task LoadAsync()
    {
        try
        {
            var saved = await _api.GetFeaturesAsync();
            _context.Set(saved);
            ApplyContext(saved);
        }
        catch (Exception ex) { StatusMessage = "Could not load the unit settings: " + ex.Message; }
    }

    /// <summary>
    /// Saves the switches after a change, keeping them coherent (the rules in
    /// <see cref="ProductUnitFeatureRules.Normalize"/>). On a failure the screen
    /// goes back to what is saved.
    /// </summary>
    private async Task SaveSwitchesAsync()
    {
        if (_loading) return;
        if (!CanChange)
        {
            StatusMessage = "You don't have permission to change the unit settings.";
            // The switch has already moved on screen by the time this runs, so it is put back to
            // the last saved state.
            ApplyContext(_context.Saved);
            return;
        }
        // Normalize may change other switches than the one the user touched. The result is what
        // gets saved and shown, so the screen always shows the coherent set rather than the raw
        // clicks.
        var wanted = ProductUnitFeatureRules.Normalize(Current());
        try
        {
            await _api.SaveFeaturesAsync(wanted);
            _context.Set(wanted);
            // Re-applying the saved set shows any switches Normalize changed. It runs under the
            // loading guard, so it does not start another save.
            ApplyContext(wanted);
            StatusMessage = "Saved. Screens update at once.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save: " + ex.Message;
            // Reverting to the shared context keeps the screen equal to what the server last
            // accepted.
            ApplyContext(_context.Saved);
        }
    }

    [RelayCommand]
    private async Task ApplyPresetAsync(UnitPresetRow preset)
    {
        // This is null when the command runs without a parameter.
        if (preset is null) return;
        if (!CanChange) { StatusMessage = "You don't have permission to change the unit settings."; return; }
        try
        {
            // The server applies the preset and returns the resulting switches, and those become
            // the saved state as they stand.
            var saved = await _api.ApplyPresetAsync(preset.Name);
            _context.Set(saved);
            ApplyContext(saved);
            StatusMessage = "Preset applied: " + preset.Title;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not apply the preset: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task PreviewMigrationAsync()
    {
        IsBusy = true;
        try
        {
            var rows = await _api.PreviewMigrationAsync();
            MigrationRows.Clear();
            foreach (var r in rows) MigrationRows.Add(r);
            // For example, 5 rows with 2 already migrated give "3 product(s) can be converted, 2
            // already have packs."
            var toConvert = rows.Count(r => !r.AlreadyMigrated);
            MigrationSummary = rows.Count == 0
                ? "No product uses a carton or pack unit yet - nothing to convert."
                : $"{toConvert} product(s) can be converted, {rows.Count - toConvert} already have packs.";
        }
        catch (Exception ex) { MigrationSummary = "Could not read the products: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RunMigrationAsync()
    {
        if (!CanChange) { MigrationSummary = "You don't have permission to change the unit settings."; return; }
        IsBusy = true;
        try
        {
            var r = await _api.RunMigrationAsync();
            // The preview refreshes the rows but overwrites MigrationSummary and clears IsBusy, so
            // the run result is written after it.
            await PreviewMigrationAsync();
            MigrationSummary = $"Done: {r.ProductsConverted} product(s) converted ({r.RowsCreated} unit rows), {r.ProductsSkipped} already had packs. Stock is unchanged.";
        }
        catch (Exception ex) { MigrationSummary = "Could not convert: " + ex.Message; }
        finally { IsBusy = false; }
    }

    // --- Setting changed: save at once and update the shared context ---

    partial void OnPacksChanged(bool value) { OnPropertyChanged(nameof(PacksOn)); _ = SaveSwitchesAsync(); }
    partial void OnUnitPricesChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnMixedQtyChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnBreakPackChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnPurchaseSchemesChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnSaleSchemesChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnWeighedChanged(bool value) => _ = SaveSwitchesAsync();
    partial void OnVariantsChanged(bool value) => _ = SaveSwitchesAsync();
}
