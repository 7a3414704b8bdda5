/*
 * Wraps product records as dropdown options and drives a searchable product picker. LoadAsync
 * fetches products from the API, keeps those the include filter accepts (by default active
 * non-service items) and stores them as the full list. Each change to SearchText runs ApplyFilter,
 * which refills the bound Items collection with up to 50 matches by name, code or barcode. The
 * dropdown opens only when there is a query with hits. Load failures come back as a message
 * instead of an exception.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels;

/// <summary>
/// A product item shown in the form-entry product dropdowns, exposing the fields
/// used for the displayed text and the unit/price/tax values.
/// </summary>
public sealed class FormEntryProductOption
{
    /// <summary>
    /// Each option reads every value live from this record rather than copying it.
    /// </summary>
    private readonly ProductListItemDto _product;

    public FormEntryProductOption(ProductListItemDto product)
    {
        _product = product;
    }

    public int Id => _product.Id;
    public string Code => _product.Code;
    public string Barcode => _product.Barcode;
    public string Name => _product.Name;
    public string UnitAbbreviation => _product.UnitAbbreviation;
    public decimal CurrentStock => _product.CurrentStock;
    public decimal SalePrice => _product.SalePrice;
    public decimal CostPrice => _product.CostPrice;
    public decimal? LastPurchasePrice => _product.LastPurchasePrice;
    public decimal EstimatedPurchaseUnitCost => _product.EstimatedPurchaseUnitCost;
    public decimal TaxRatePercent => _product.TaxRatePercent;
    public bool IsActive => _product.IsActive;
    public int SalesUnitId => _product.SalesUnitId;
    public int CategoryId => _product.CategoryId;

    /// <summary>
    /// Lets a plain-text display of the option show the product name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Searchable product picker with a live-filtering dropdown (search text trimmed
/// automatically), capped at <see cref="MaxDropDownRows"/> results.
/// </summary>
public partial class ProductPicker : ObservableObject
{
    private const int MaxDropDownRows = 50;
    /// <summary>
    /// The full loaded list; Items is only the visible slice that ApplyFilter rebuilds from it.
    /// </summary>
    private List<FormEntryProductOption> _all = [];

    public ObservableCollection<FormEntryProductOption> Items { get; } = [];

    [ObservableProperty]
    private FormEntryProductOption? selected;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isDropDownOpen;

    /// <summary>
    /// Generated hook that runs after SearchText changes, including changes made by Clear.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // Ignore when the text is merely re-showing the chosen product's own name
        // (not the user typing a filter).
        if (Selected is not null && value == Selected.Name)
        {
            return;
        }

        ApplyFilter(value);
    }

    private void ApplyFilter(string? text)
    {
        // Null, empty and whitespace-only text all become an empty query, which lists the full set
        // but leaves the dropdown closed.
        var query = text?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrEmpty(query)
            ? _all
            : _all.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                              || p.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                              || p.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        Items.Clear();
        // With 120 matches, only the first 50 in load order are shown.
        foreach (var item in filtered.Take(MaxDropDownRows))
        {
            Items.Add(item);
        }

        IsDropDownOpen = !string.IsNullOrEmpty(query) && Items.Count > 0;
    }

    public async Task<string?> LoadAsync(IProductApiClient api, Func<ProductListItemDto, bool>? include = null)
    {
        try
        {
            var products = await api.SearchAsync();
            // The default filter applies only when the caller passes none.
            include ??= p => p.IsActive && !p.IsService;

            _all = products.Where(include).Select(p => new FormEntryProductOption(p)).ToList();
            // Re-running the current search keeps Items in step with the new list; the dropdown is
            // then forced shut so a reload doesn't pop it open.
            ApplyFilter(SearchText);
            IsDropDownOpen = false;
            return null;
        }
        catch (Exception ex)
        {
            // On failure, _all and Items keep their previous contents.
            return $"Could not load the item list: {ex.Message}";
        }
    }

    public void Clear()
    {
        // Selected is cleared first so the empty SearchText that follows is not skipped by the
        // name check and refills Items with the full list.
        Selected = null;
        SearchText = string.Empty;
        IsDropDownOpen = false;
    }
}
