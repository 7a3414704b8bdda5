/*
 * Keeps an editable catering dish and its recipe lines in step with the server. Loads reread the
 * dish list and filter it in memory by the search text, while the ingredient product list is
 * fetched only once. Selecting a dish copies its fields and ingredient lines into the editor, and
 * add, merge and remove commands keep the recipe cost and per-head cost current through change
 * notifications. Save sends the whole editor as one upsert and then reloads, so the saved dish is
 * selected again and the editor refills from the server's copy.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>The Dishes and Recipes screen: define the catering menu and the recipe of each dish.</summary>
public partial class CateringDishesViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;

    public CateringDishesViewModel(ICateringApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The load is not awaited. ReloadAsync catches its own errors and shows them in
        // StatusMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<CateringDishDto> Dishes { get; } = [];
    public ObservableCollection<CateringProductOptionDto> Products { get; } = [];
    public ObservableCollection<CateringIngredientRow> Ingredients { get; } = [];
    public IReadOnlyList<CateringChoice> Categories { get; } =
        CateringUi.Choices(CateringUi.DishCategories, "Catering.DishCategory.");

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _showInactive;
    [ObservableProperty] private CateringDishDto? _selectedDish;

    // -- the recipe being edited ------------------------------------------------
    [ObservableProperty] private int _editingId;            // 0 = a new dish
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _nameLocal;
    [ObservableProperty] private string _category = "Main";
    [ObservableProperty] private int _recipeForGuests = 100;
    [ObservableProperty] private decimal _extraPricePerHead;
    [ObservableProperty] private bool _isLiveStation;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private bool _isActive = true;

    [ObservableProperty] private CateringProductOptionDto? _productToAdd;
    [ObservableProperty] private decimal _quantityToAdd;
    [ObservableProperty] private CateringIngredientRow? _selectedIngredient;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    // Set while a reload after a search or filter change reselects the dish being edited, so the
    // editor keeps its values.
    private bool _reselecting;

    /// <summary>
    /// EditingId 0 needs the add right and any other id needs the edit right. OnEditingIdChanged
    /// re-raises this property because it has no backing field.
    /// </summary>
    public bool CanSave => (EditingId == 0 ? _permissions.CanAdd(PermissionModule.Catering) : _permissions.CanEdit(PermissionModule.Catering));

    /// <summary>What the recipe for the recipe's guest count costs, refreshed as lines change so the
    /// caterer sees how the menu will cost before it is saved.</summary>
    public decimal RecipeCost => Ingredients.Sum(i => i.Cost);
    /// <summary>
    /// For example, a recipe cost of 250 for 100 guests gives 2.50 per head. A guest count of zero
    /// or less gives 0 instead of dividing by zero.
    /// </summary>
    public decimal CostPerHead => RecipeForGuests > 0 ? Math.Round(RecipeCost / RecipeForGuests, 2) : 0m;

    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));
    partial void OnRecipeForGuestsChanged(int value) => OnPropertyChanged(nameof(CostPerHead));

    private void AddRow(CateringIngredientRow row)
    {
        // Subscribing each row means a quantity edited in the grid also refreshes RecipeCost and
        // CostPerHead.
        row.PropertyChanged += (_, _) => Totals();
        Ingredients.Add(row);
    }

    /// <summary>
    /// Both totals are computed properties, so they only refresh when these notifications are
    /// raised by hand.
    /// </summary>
    private void Totals()
    {
        OnPropertyChanged(nameof(RecipeCost));
        OnPropertyChanged(nameof(CostPerHead));
    }

    [RelayCommand]
    private Task LoadAsync() => ReloadAsync(keepEditor: false);

    private async Task ReloadAsync(bool keepEditor)
    {
        try
        {
            // The id is captured first so the same dish can be found again in the rebuilt list.
            var keep = EditingId;
            var list = await _api.GetDishesAsync(ShowInactive);
            var s = Search.Trim();
            Dishes.Clear();
            // An empty or all-space search keeps every dish. Name and Code are matched ignoring
            // case, while NameLocal uses the default case-sensitive Contains.
            foreach (var d in list.Where(d => s.Length == 0
                || d.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                || d.Code.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (d.NameLocal?.Contains(s) ?? false)))
                Dishes.Add(d);

            // Products are fetched only while the list is empty, so later reloads reuse the first
            // copy.
            if (Products.Count == 0)
                foreach (var p in await _api.GetIngredientProductsAsync())
                    Products.Add(p);

            // After a search or filter change, selecting again keeps the editor's current values;
            // after a save or Refresh it refills the editor from the freshly loaded copy. If search
            // or the inactive filter hides the dish, the result is null, which OnSelectedDishChanged
            // ignores, so the editor keeps its values.
            if (keep != 0)
            {
                // With keepEditor true, OnSelectedDishChanged returns early and the editor keeps
                // its values. The finally block clears the flag even if setting the selection
                // throws.
                _reselecting = keepEditor;
                try { SelectedDish = Dishes.FirstOrDefault(d => d.Id == keep); }
                finally { _reselecting = false; }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    /// <summary>
    /// Every change to the search text triggers a fresh, unawaited fetch from the API.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = ReloadAsync(keepEditor: true);
    partial void OnShowInactiveChanged(bool value) => _ = ReloadAsync(keepEditor: true);

    partial void OnSelectedDishChanged(CateringDishDto? value)
    {
        if (value == null || _reselecting) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        NameLocal = value.NameLocal;
        Category = value.Category;
        RecipeForGuests = value.RecipeForGuests;
        ExtraPricePerHead = value.ExtraPricePerHead;
        IsLiveStation = value.IsLiveStation;
        Notes = value.Notes;
        IsActive = value.IsActive;
        Ingredients.Clear();
        // Each line uses the loaded product option when one has the same id. Otherwise an option
        // is built from the line's own stored code, name, unit and cost.
        foreach (var i in value.Ingredients)
            AddRow(new CateringIngredientRow(
                Products.FirstOrDefault(p => p.Id == i.ProductId)
                ?? new CateringProductOptionDto(i.ProductId, i.ProductCode, i.ProductName, i.UnitName, i.CostPrice),
                i.Quantity, i.Notes));
        Totals();
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first is harmless, because a null selection leaves the editor
        // untouched. The resets below then match the fields' initial values.
        SelectedDish = null;
        EditingId = 0;
        Code = Name = string.Empty;
        NameLocal = Notes = null;
        Category = "Main";
        RecipeForGuests = 100;
        ExtraPricePerHead = 0;
        IsLiveStation = false;
        IsActive = true;
        Ingredients.Clear();
        Totals();
        StatusMessage = null;
    }

    [RelayCommand]
    private void AddIngredient()
    {
        if (ProductToAdd == null) { StatusMessage = "Choose the ingredient first."; return; }
        if (QuantityToAdd <= 0) { StatusMessage = "Enter the quantity for the recipe's guests."; return; }
        // Adding a product already in the recipe merges the lines, so 2 plus 3 gives one line of
        // 5, keeping one line per product.
        var existing = Ingredients.FirstOrDefault(i => i.Product.Id == ProductToAdd.Id);
        if (existing != null) existing.Quantity += QuantityToAdd;
        else AddRow(new CateringIngredientRow(ProductToAdd, QuantityToAdd, null));
        ProductToAdd = null;
        QuantityToAdd = 0;
        StatusMessage = null;
        // Totals is called here whether the line was added or merged.
        Totals();
    }

    [RelayCommand]
    private void RemoveIngredient()
    {
        if (SelectedIngredient == null) return;
        Ingredients.Remove(SelectedIngredient);
        Totals();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The right is checked again here, not only through the bound command state.
        if (!CanSave)
        {
            StatusMessage = "You don't have permission to change dishes and menus.";
            return;
        }
        IsBusy = true;
        try
        {
            var newId = await _api.SaveDishAsync(new UpsertCateringDishDto(
                EditingId, Code, Name, NameLocal, Category,
                RecipeForGuests, ExtraPricePerHead, IsLiveStation,
                Notes, IsActive,
                Ingredients.Select(i => new CateringIngredientInputDto(i.Product.Id, i.Quantity, i.Notes)).ToList()));
            // Storing the returned id turns a new dish (0) into an edit, so CanSave switches to
            // the edit right. It also lets the reload select the saved dish, and because LoadAsync
            // passes keepEditor false, the editor refills from the server copy.
            EditingId = newId;
            StatusMessage = "Dish saved.";
            // If this reload fails, its "Could not load" message replaces "Dish saved."
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            // IsBusy is cleared whether the save succeeds or fails.
            IsBusy = false;
        }
    }
}
