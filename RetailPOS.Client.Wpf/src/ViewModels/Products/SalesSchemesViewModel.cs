/*
 * Loads the product list and the existing sales schemes, lets the operator edit one scheme's
 * fields, and sends saves and deletes through the unit API client. Every async step runs through
 * RunAsync, which serializes them on a one-slot semaphore so list refreshes never interleave: the
 * startup load, the picker-driven unit reload, loading a selected scheme, save and delete. Picking
 * a product refills UnitChoices and picks default units. While a selected scheme is being loaded,
 * a flag suppresses that reload so the scheme's own units can be applied. Failures are reported in
 * StatusMessage, and most also bump ShakeSignal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using System.Windows;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

/// <summary>
/// Sales schemes screen backing logic: pick a product,
/// a selling unit, a buy quantity, another selling unit
/// and a free quantity - crossing a buy quantity of the
/// first unit grants the free quantity of the second.
/// </summary>
public partial class SalesSchemesViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly IProductUnitApiClient _unitApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// One permit: RunAsync holds it for the whole body, so a second call waits until the first
    /// finishes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// True only while OnSelectedChanged assigns Picker.Selected, so the picker handler skips the
    /// unit reload that the lambda then performs itself.
    /// </summary>
    private bool _suppressUnitReload;

    public ProductPicker Picker { get; } = new();
    public ObservableCollection<SalesSchemeDto> Schemes { get; } = new();
    public ObservableCollection<ProductUnitChoiceDto> UnitChoices { get; } = new();

    [ObservableProperty] private SalesSchemeDto? selected;
    [ObservableProperty] private int editId;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string buyQtyText = "10";
    [ObservableProperty] private ProductUnitChoiceDto? buyUnit;
    [ObservableProperty] private string freeQtyText = "1";
    [ObservableProperty] private ProductUnitChoiceDto? freeUnit;
    [ObservableProperty] private bool repeatForMultiples = true;
    [ObservableProperty] private DateTime? fromDate;
    [ObservableProperty] private DateTime? toDate;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string? statusMessage;
    /// <summary>
    /// A counter whose only meaning is that it changed; it is incremented on validation or
    /// operation failures.
    /// </summary>
    [ObservableProperty] private int shakeSignal;

    public SalesSchemesViewModel(
        IProductApiClient productApi,
        IProductUnitApiClient unitApi,
        PermissionContext permissions)
    {
        _productApi = productApi;
        _unitApi = unitApi;
        _permissions = permissions;
        // Re-seed the unit lists whenever the picker swaps product.
        Picker.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires synchronously during the assignment, so the flag is still set
            // when a scheme load changes the picker.
            if (e.PropertyName == nameof(ProductPicker.Selected) && !_suppressUnitReload)
            {
                _ = RunAsync(() => LoadUnitsAsync(Picker.Selected?.Id));
            }
        };
        // Not awaited; a picker load failure is shown but schemes are still loaded.
        _ = RunAsync(async () =>
        {
            var failure = await Picker.LoadAsync(_productApi);
            if (failure is not null)
            {
                StatusMessage = failure;
            }

            await LoadAsync();
        });
    }

    /// <summary>
    /// Catches every exception from work, so fire-and-forget callers never see a faulted task; the
    /// semaphore is released even on failure.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        await _gate.WaitAsync();
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            ShakeSignal++;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task LoadAsync()
    {
        Schemes.Clear();
        foreach (var row in await _unitApi.GetSchemesAsync())
        {
            Schemes.Add(row);
        }
    }

    private async Task LoadUnitsAsync(int? productId)
    {
        // Cleared first, so a null product leaves no units, and BuyUnit and FreeUnit keep their
        // previous values.
        UnitChoices.Clear();
        if (productId is null)
        {
            return;
        }

        foreach (var unit in await _unitApi.GetUnitChoicesAsync(productId.Value))
        {
            UnitChoices.Add(unit);
        }

        // Buy defaults to the largest factor and free to the smallest; with factors 1 and 12, buy
        // gets the 12-factor unit and free the 1-factor unit. With a single choice, both defaults
        // point to that same unit.
        BuyUnit = UnitChoices.OrderByDescending(c => c.Factor).FirstOrDefault();
        FreeUnit = UnitChoices.OrderBy(c => c.Factor).FirstOrDefault();
    }

    partial void OnSelectedChanged(SalesSchemeDto? value)
    {
        if (value is null)
        {
            return;
        }

        _ = RunAsync(async () =>
        {
            EditId = value.Id;
            Name = value.Name;
            _suppressUnitReload = true;
            try
            {
                // If the scheme's product is not in the picker items, the current selection stays.
                Picker.Selected = Picker.Items.FirstOrDefault(p => p.Id == value.ProductId)
                                  ?? Picker.Selected;
            }
            finally
            {
                _suppressUnitReload = false;
            }
            await LoadUnitsAsync(value.ProductId);
            // "0.##" drops trailing zeros: 10.50 becomes "10.5" and 3 becomes "3".
            BuyQtyText = value.BuyQty.ToString("0.##");
            FreeQtyText = value.FreeQty.ToString("0.##");
            // Matched after the explicit unit load; if the stored unit is no longer offered, the
            // field becomes null and Save rejects it.
            BuyUnit = UnitChoices.FirstOrDefault(u => u.UnitId == value.BuyUnitId);
            FreeUnit = UnitChoices.FirstOrDefault(u => u.UnitId == value.FreeUnitId);
            RepeatForMultiples = value.RepeatForMultiples;
            FromDate = value.FromDate;
            ToDate = value.ToDate;
            IsActive = value.IsActive;
        });
    }

    [RelayCommand]
    private void New()
    {
        // OnSelectedChanged returns early on null, so clearing the selection loads nothing.
        Selected = null;
        EditId = 0;
        Name = string.Empty;
        Picker.Clear();
        UnitChoices.Clear();
        BuyQtyText = "10";
        FreeQtyText = "1";
        RepeatForMultiples = true;
        FromDate = null;
        ToDate = null;
        IsActive = true;
        StatusMessage = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (!_permissions.CanEdit(PermissionModule.Products))
        {
            StatusMessage = "You don't have permission to edit Products.";
            ShakeSignal++;
            return;
        }

        // decimal.TryParse uses the current culture. For an empty name, the localized template is
        // used only when it is non-empty and differs from its key; otherwise the English template
        // applies.
        var product = Picker.Selected;
        if (product is null
            || BuyUnit is null || FreeUnit is null
            || !decimal.TryParse(BuyQtyText, out var buyQty)
            || !decimal.TryParse(FreeQtyText, out var freeQty))
        {
            StatusMessage = "Pick a product, both units and both quantities.";
            ShakeSignal++;
            return;
        }
        // Auto-generated name when the operator leaves the box empty -
        // "Buy 1 Box, get 1 Bottle free".
        var scheme = string.IsNullOrWhiteSpace(Name)
            ? string.Format(
                LocalizationService.Current?["Units.SchemeDefaultName"] is { Length: > 0 } sd
                && sd != "Units.SchemeDefaultName"
                    ? sd
                    : "Buy {0} {1}, get {2} {3} free",
                buyQty.ToString("0.##"),
                BuyUnit.Abbreviation,
                freeQty.ToString("0.##"),
                FreeUnit.Abbreviation)
            : Name.Trim();
        try
        {
            // The returned id replaces EditId, so a later Delete or save uses the stored scheme's
            // id.
            EditId = await _unitApi.SaveSchemeAsync(EditId, new UpsertSalesSchemeDto(
                scheme,
                product.Id,
                buyQty,
                BuyUnit.UnitId,
                freeQty,
                FreeUnit.UnitId,
                RepeatForMultiples,
                FromDate,
                ToDate,
                IsActive));
            StatusMessage = "Saved successfully.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            ShakeSignal++;
        }
    });

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        // Zero is the initial value and is what New sets, meaning no scheme is loaded.
        if (EditId == 0)
        {
            return;
        }
        try
        {
            await _unitApi.DeleteSchemeAsync(EditId);
            StatusMessage = "Deleted.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    });
}
