using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;



/// <summary>
/// Catalogue Studio – Packages: package list (optionally incl. inactive)
/// plus an editor with a dish picker.
///   PerHead  → Price is per person; the capacity picker is hidden and
///              CostPerHead (sum of included dishes) gives the live Margin.
///   Fixed    → Price is the whole event price.
///   PerThaal → Price is per thaal; PersonsPerUnit says how many fit.
///   PerDeg   → Price is per degchi; PersonsPerUnit says how many fit.
/// </summary>
public partial class CateringPackagesViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;

    public CateringPackagesViewModel(ICateringApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The returned task is not awaited; LoadAsync catches its own exceptions and reports them
        // through StatusMessage.
        LoadAsync();
    }

    public IReadOnlyList<CateringChoice> Units { get; } = CateringUi.Choices(CateringUi.Units, "Catering.Unit.");

    public ObservableCollection<CateringPackageDto> Packages { get; } = [];
    public ObservableCollection<CateringDishPick> Dishes { get; } = [];

    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private CateringPackageDto? selectedPackage;
    [ObservableProperty] private int editingId;
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string? nameLocal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsPersons), nameof(PricePerHead), nameof(Margin))]
    private string pricingUnit = "PerHead";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PricePerHead), nameof(Margin))]
    private int personsPerUnit = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PricePerHead), nameof(Margin))]
    private decimal price;
    [ObservableProperty] private int minGuests;
    [ObservableProperty] private string? description;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    // Capacity picker applies only to Thaal / Deg — per-head portions and a
    // fixed event have nothing to fit.
    public bool ShowsPersons => PricingUnit is "PerThaal" or "PerDeg";

    /// <summary>
    /// EditingId 0 means an unsaved package, which needs Add permission; an existing one needs
    /// Edit.
    /// </summary>
    public bool CanSave => EditingId == 0
        ? _permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.CateringCatalogue)
        : _permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.CateringCatalogue);

    // Live "what does this cost" panel, updated as dishes and price change.
    public decimal CostPerHead => Dishes.Where(d => d.IsPicked).Sum(d => d.CostPerHead);

    // The figure the Margin is measured against.
    public decimal PricePerHead => PricingUnit switch
    {
        "PerHead" => Price,
        "Fixed" => 0m,
        _ => Math.Round(Price / Math.Max(1, PersonsPerUnit), 2),
    };

    /// <summary>
    /// Example: PerThaal at 1000 for 3 persons gives 333.33 per head, and a cost of 250 leaves
    /// 83.33. Fixed counts as 0 per head, so its Margin is the negative dish cost.
    /// </summary>
    public decimal Margin => PricePerHead - CostPerHead;

    private void Recalc()
    {
        OnPropertyChanged(nameof(CostPerHead));
        OnPropertyChanged(nameof(Margin));
    }

    partial void OnShowInactiveChanged(bool value) => ReloadAsync(keepEditor: true);

    /// <summary>
    /// CanSave depends on EditingId, so it has to be raised again here.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));

    // Pre-fill default capacities so PerThaal/PerDeg are usable the moment
    // the unit is chosen rather than a silent zero.
    partial void OnPricingUnitChanged(string value)
    {
        // Defaults apply only while the capacity is still 1 or less, so a capacity already set is
        // kept; before settings load they fall back to 4 and 50.
        if (value == "PerThaal" && PersonsPerUnit <= 1)
            PersonsPerUnit = _settings?.DefaultPersonsPerThaal ?? 4;
        else if (value == "PerDeg" && PersonsPerUnit <= 1)
            PersonsPerUnit = _settings?.DefaultPersonsPerDeg ?? 50;
        else if (value is "PerHead" or "Fixed")
            PersonsPerUnit = 1;
    }

    // Settings supply the default capacities for Thaal / Deg.
    private CateringSettingsDto? _settings;

    [RelayCommand]
    private Task LoadAsync() => ReloadAsync(keepEditor: false);

    private async Task ReloadAsync(bool keepEditor)
    {
        try
        {
            if (_settings is null)
                _settings = await _api.GetSettingsAsync();

            // Captured before the lists are rebuilt so the package being edited, including one
            // just saved, can be selected again afterwards.
            var keep = EditingId;
            var picked = Dishes.Where(d => d.IsPicked).Select(d => d.Dish.Id).ToHashSet();
            Dishes.Clear();
            var dishes = await _api.GetDishesAsync(includeInactive: false);
            foreach (var dish in dishes)
            {
                // Each dish keeps the pick it had before the reload; selecting a package sets them again.
                var pick = new CateringDishPick(dish, picked.Contains(dish.Id));
                // Ticking or unticking a dish refreshes CostPerHead and Margin.
                pick.PropertyChanged += (_, _) => Recalc();
                Dishes.Add(pick);
            }

            Packages.Clear();
            var packages = await _api.GetPackagesAsync(ShowInactive);
            foreach (var package in packages) Packages.Add(package);

            // A show-inactive reload leaves the form as it is, unsaved edits included.
            if (keep != 0 && !keepEditor)
                SelectedPackage = Packages.FirstOrDefault(p => p.Id == keep);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    // ── Selection / clearing ──

    partial void OnSelectedPackageChanged(CateringPackageDto? value)
    {
        if (value is null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        NameLocal = value.NameLocal;
        // PricingUnit is set before PersonsPerUnit so the stored capacity overwrites any default
        // filled in by OnPricingUnitChanged.
        PricingUnit = value.PricingUnit;
        PersonsPerUnit = value.PersonsPerUnit;
        Price = value.Price;
        MinGuests = value.MinGuests;
        Description = value.Description;
        IsActive = value.IsActive;
        foreach (var dish in Dishes)
            dish.IsPicked = value.Dishes.Any(d => d.DishId == dish.Dish.Id);
        Recalc();
    }

    // New only CLEARS the form — the package is created on Save.
    [RelayCommand]
    private void New()
    {
        // The selection handler ignores null, so clearing the selection leaves the fields to the
        // resets below.
        SelectedPackage = null;
        EditingId = 0;
        Code = Name = string.Empty;
        NameLocal = Description = null;
        PricingUnit = "PerHead";
        PersonsPerUnit = 1;
        Price = 0;
        MinGuests = 0;
        IsActive = true;
        foreach (var dish in Dishes) dish.IsPicked = false;
        Recalc();
        StatusMessage = null;
    }

    // Always a single upsert for both create and update.
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to change dishes and menus.";
            return;
        }

        IsBusy = true;
        try
        {
            var id = await _api.SavePackageAsync(new UpsertCateringPackageDto(
                EditingId,
                Code,
                Name,
                NameLocal,
                PricingUnit,
                PersonsPerUnit,
                Price,
                MinGuests,
                Description,
                IsActive,
                Dishes.Where(d => d.IsPicked).Select(d => d.Dish.Id).ToList()));
            // Keeping the returned id makes the next Save an update and lets the reload select
            // this package.
            EditingId = id;
            StatusMessage = "Package saved.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            // Runs on failure too, so the form never stays busy.
            IsBusy = false;
        }
    }
}
