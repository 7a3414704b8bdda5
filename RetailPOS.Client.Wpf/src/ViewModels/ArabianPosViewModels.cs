/*
 * Wraps product DTOs as read-only options and filters them for a searchable dropdown picker.
 * LoadAsync fetches products through the API client, keeps those passing an include predicate
 * (active non-service items by default), and re-applies the current search text. Each later
 * SearchText change refilters by name, code or barcode into Items, capped at 50 rows. Until
 * LoadAsync succeeds the full list is empty, so filtering shows nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels;

/// <summary>
/// Every property reads through to the wrapped DTO at access time, and ToString returns Name so
/// list controls display the product name.
/// </summary>
public sealed class FormEntryProductOption
{
    private readonly ProductListItemDto _product;

    public FormEntryProductOption(ProductListItemDto product)
    {
        _product = product;
    }

    public int        Id                             => _product.Id;
    public string     Code                           => _product.Code;
    public string     Barcode                        => _product.Barcode;
    public string     Name                           => _product.Name;
    public string     UnitAbbreviation               => _product.UnitAbbreviation;
    public decimal    CurrentStock                   => _product.CurrentStock;
    public decimal    SalePrice                      => _product.SalePrice;
    public decimal    CostPrice                      => _product.CostPrice;
    public decimal?   LastPurchasePrice              => _product.LastPurchasePrice;
    public decimal    EstimatedPurchaseUnitCost      => _product.EstimatedPurchaseUnitCost;
    public decimal    TaxRatePercent                 => _product.TaxRatePercent;
    public bool       IsActive                       => _product.IsActive;
    public int        SalesUnitId                    => _product.SalesUnitId;
    public int        CategoryId                     => _product.CategoryId;

    public override string ToString() => Name;
}

/// <summary>
/// Record-entry product picker: search text filters a dropdown of matching items
/// by code, name or barcode.
/// </summary>
public partial class ProductPicker : ObservableObject
{
    private const int MaxDropDownRows = 50;
    private List<FormEntryProductOption> _all = new();

    public ObservableCollection<FormEntryProductOption> Items { get; } = new();

    [ObservableProperty] private FormEntryProductOption? selected;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool isDropDownOpen;

    private void ApplyFilter(string? text)
    {
        var query = text?.Trim() ?? string.Empty;
        // An empty or whitespace-only query takes the whole list, so the first 50 loaded products
        // fill Items.
        var filtered = string.IsNullOrEmpty(query)
            ? _all
            : _all.Where(p =>
                p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.Code.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                p.Barcode.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        Items.Clear();
        foreach (var product in filtered.Take(MaxDropDownRows))
            Items.Add(product);

        // The dropdown opens only for a non-empty query with at least one match, so clearing the
        // text leaves Items full but the dropdown closed.
        IsDropDownOpen = !string.IsNullOrEmpty(query) && Items.Count > 0;
    }

    /// <returns>Error message, or null when the list loaded.</returns>
    public async Task<string?> LoadAsync(IProductApiClient api, Func<ProductListItemDto, bool>? include = null)
    {
        try
        {
            var products = await api.SearchAsync();
            // With no predicate given, inactive products and service items are excluded.
            include ??= p => p.IsActive && !p.IsService;
            _all = products.Where(include).Select(p => new FormEntryProductOption(p)).ToList();
            ApplyFilter(SearchText);
            // After a reload the dropdown is forced closed, even when the existing SearchText
            // still matches items.
            IsDropDownOpen = false;
            return null;
        }
        catch (Exception ex)
        {
            // Any failure is returned as a message rather than thrown, and _all keeps the
            // previously loaded list.
            return "Could not load the item list: " + ex.Message;
        }
    }

    public void Clear()
    {
        Selected = null;
        SearchText = string.Empty;
        IsDropDownOpen = false;
    }

    partial void OnSearchTextChanged(string value)
    {
        // Typed text that happens to equal the selected product's name also skips refiltering.
        if (Selected is not null && value == Selected.Name)
            return; // dropdown selection sets the text — do not re-filter
        ApplyFilter(value);
    }
}
