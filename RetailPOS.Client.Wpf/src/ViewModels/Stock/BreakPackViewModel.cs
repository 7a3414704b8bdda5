/*
 * Lets the user turn a quantity of one unit of a product into another unit, either within the same
 * product or into a second product, and shows recent breaks. Every async step (start-up loading,
 * unit reloads after a product pick, stock reloads after a warehouse change, and the save) runs
 * through one semaphore, so they queue and never overlap. When the target is the same product, the
 * target unit list mirrors the source list. The preview recomputes whenever either unit or the
 * quantity text changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Units;

namespace RetailPOS.Client.Wpf.ViewModels.Stock;

/// <summary>
/// Breaks one packed unit back into its smaller units (a box into pieces),
/// or re-packs smaller units into a larger one within the same product.
/// </summary>
public partial class BreakPackViewModel : ObservableObject
{
    private readonly IProductApiClient _productApi;
    private readonly IProductUnitApiClient _unitApi;
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Allows one holder at a time and is not re-entrant, so work already running under it must
    /// never call RunAsync again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProductPicker Picker { get; } = new();
    public ProductPicker ToPicker { get; } = new();
    public ObservableCollection<WarehouseDto> Warehouses { get; } = new();
    public ObservableCollection<ProductUnitChoiceDto> FromChoices { get; } = new();
    public ObservableCollection<ProductUnitChoiceDto> ToChoices { get; } = new();
    public ObservableCollection<StockPackBreakDto> Recent { get; } = new();

    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private ProductUnitChoiceDto? fromUnit;
    [ObservableProperty] private ProductUnitChoiceDto? toUnit;
    [ObservableProperty] private string fromQtyText = "1";
    [ObservableProperty] private bool intoOtherProduct;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? stockText;
    [ObservableProperty] private string? previewText;
    [ObservableProperty] private string? statusMessage;

    /// <summary>Incremented when validation fails; the view reacts with the shake animation.</summary>
    [ObservableProperty] private int shakeSignal;

    private readonly UserSessionService _session;

    public BreakPackViewModel(
        IProductApiClient productApi,
        IProductUnitApiClient unitApi,
        IStockTransferApiClient warehouseApi,
        PermissionContext permissions,
        UserSessionService session)
    {
        _productApi = productApi;
        _unitApi = unitApi;
        _warehouseApi = warehouseApi;
        _permissions = permissions;
        _session = session;

        // Reacts only to a change of the selected product, and queues a reload of the source units
        // behind any work in progress.
        Picker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProductPicker.Selected))
                _ = RunAsync(() => LoadChoicesAsync(Picker.Selected?.Id, FromChoices, isFrom: true));
        };
        // While the target is the same product, ToChoices is filled from FromChoices instead, so
        // this picker is ignored.
        ToPicker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProductPicker.Selected) && IntoOtherProduct)
                _ = RunAsync(() => LoadChoicesAsync(ToPicker.Selected?.Id, ToChoices, isFrom: false));
        };

        _ = RunAsync(InitializeAsync);
    }

    private async Task RunAsync(Func<Task> work)
    {
        // ConfigureAwait(true) keeps the continuations on the captured context, so the bound
        // collections and properties are updated there.
        await _gate.WaitAsync().ConfigureAwait(true);
        try { await work().ConfigureAwait(true); }
        finally { _gate.Release(); }
    }

    private async Task InitializeAsync()
    {
        // Warehouses and products load in separate try blocks, so a failed warehouse call still
        // lets the products and history load.
        try
        {
            foreach (var warehouse in await _warehouseApi.GetWarehousesAsync().ConfigureAwait(true))
                Warehouses.Add(warehouse);
            // Prefers the main warehouse, then the first one; stays null when the list is empty.
            // The change handler queues its own work, which waits for this method to release the
            // gate.
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? Warehouses.FirstOrDefault();
        }
        catch (Exception ex) { StatusMessage = $"Could not load the warehouses: {ex.Message}"; }

        try
        {
            // A non-null return is a failure message from the picker; it replaces any warehouse
            // error already shown.
            var failure = await Picker.LoadAsync(_productApi).ConfigureAwait(true);
            if (failure is not null) StatusMessage = failure;
            await ToPicker.LoadAsync(_productApi).ConfigureAwait(true);
            await LoadRecentAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { StatusMessage = $"Could not load the screen: {ex.Message}"; }
    }

    private async Task LoadRecentAsync()
    {
        Recent.Clear();
        // Shows breaks from the last 60 days, with DateTime.Today as the end.
        foreach (var row in await _unitApi.GetBreaksAsync(DateTime.Today.AddDays(-60), DateTime.Today).ConfigureAwait(true))
            Recent.Add(row);
    }

    private async Task LoadChoicesAsync(int? productId, ObservableCollection<ProductUnitChoiceDto> target, bool isFrom)
    {
        target.Clear();
        // Clears the stock text, units and (for a same-product break) target choices first, so a
        // cleared product or a failed load leaves nothing from the previous product.
        if (isFrom)
        {
            StockText = null;
            FromUnit = null;
            if (!IntoOtherProduct)
            {
                ToUnit = null;
                ToChoices.Clear();
            }
        }
        // A cleared product (null id) stops here, after the old state has been emptied.
        if (productId is not { } id) return;

        try
        {
            foreach (var choice in await _unitApi.GetUnitChoicesAsync(id).ConfigureAwait(true))
                target.Add(choice);

            if (isFrom)
            {
                // What is physically in the warehouse, in its sales terms.
                var stock = await _unitApi.GetMixedStockAsync(id, SelectedWarehouse?.Id ?? 0).ConfigureAwait(true);
                StockText = stock.Text;

                // Default to the packed form (the largest unit) -> its base.
                FromUnit = FromChoices.OrderByDescending(c => c.Factor).FirstOrDefault();
                if (!IntoOtherProduct)
                {
                    foreach (var choice in FromChoices) ToChoices.Add(choice);
                    ToUnit = ToChoices.OrderBy(c => c.Factor).FirstOrDefault();
                }
            }
            else
            {
                ToUnit = ToChoices.OrderBy(c => c.Factor).FirstOrDefault();
            }
        }
        catch (Exception ex) { StatusMessage = $"Could not load the units: {ex.Message}"; }
    }

    partial void OnFromUnitChanged(ProductUnitChoiceDto? value) => UpdatePreview();
    partial void OnToUnitChanged(ProductUnitChoiceDto? value) => UpdatePreview();
    partial void OnFromQtyTextChanged(string value) => UpdatePreview();

    /// <summary>
    /// A new warehouse reloads the stock text of the picked product, through the gate like a
    /// product change.
    /// </summary>
    partial void OnSelectedWarehouseChanged(WarehouseDto? value)
    {
        // The selection is checked again inside the queued work because it may change while that
        // work waits for the gate.
        if (Picker.Selected is null) return;
        _ = RunAsync(async () =>
        {
            if (Picker.Selected is not { } product) return;
            try
            {
                var stock = await _unitApi.GetMixedStockAsync(product.Id, SelectedWarehouse?.Id ?? 0).ConfigureAwait(true);
                StockText = stock.Text;
            }
            catch (Exception ex) { StatusMessage = $"Could not load the stock: {ex.Message}"; }
        });
    }

    partial void OnIntoOtherProductChanged(bool value)
    {
        // Turning the option off refills the target list from the source units. Turning it on
        // leaves the list as it is until the target picker's selection changes.
        if (!value)
        {
            ToPicker.Clear();
            ToChoices.Clear();
            foreach (var choice in FromChoices) ToChoices.Add(choice);
            ToUnit = ToChoices.OrderBy(c => c.Factor).FirstOrDefault();
        }
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Any missing unit, or a quantity that does not parse in the current culture or is not
        // positive, clears the preview instead of showing a stale one.
        if (FromUnit is null || ToUnit is null ||
            !decimal.TryParse(FromQtyText, out var quantity) || quantity <= 0)
        {
            PreviewText = null;
            return;
        }
        var result = PackMath.BreakQuantity(quantity, FromUnit.Factor, ToUnit.Factor);
        // The result keeps up to six decimals, so small fractions of a larger unit stay visible.
        PreviewText = $"{quantity:0.##} {FromUnit.Abbreviation}  =>  {result:0.######} {ToUnit.Abbreviation}";
    }

    /// <summary>
    /// Goes through the gate, so a second click queues a second save rather than being dropped.
    /// </summary>
    [RelayCommand]
    private Task BreakAsync() => RunAsync(BreakCoreAsync);

    private async Task BreakCoreAsync()
    {
        // Each rejection both shows the message and bumps ShakeSignal, so the view shakes even
        // when the same message repeats.
        void Reject(string message)
        {
            StatusMessage = message;
            ShakeSignal++;
        }

        // The checks run in this order (permission, selections, quantity, target product), and
        // only the first failing one is reported.
        if (!_permissions.CanAdd(PermissionModule.StockAdjustment))
        {
            Reject("You don't have permission to make stock adjustments.");
            return;
        }
        if (Picker.Selected is not { } product || SelectedWarehouse is null ||
            FromUnit is null || ToUnit is null)
        {
            Reject("Pick the product, the warehouse and both units first.");
            return;
        }
        if (!decimal.TryParse(FromQtyText, out var quantity) || quantity <= 0)
        {
            Reject("Enter how many to break or re-pack.");
            return;
        }
        if (IntoOtherProduct && ToPicker.Selected is null)
        {
            Reject("Pick the product the pieces go into.");
            return;
        }

        try
        {
            // Blank or whitespace notes are sent as null, and a target product id is sent only
            // when re-packing into another product.
            var result = await _unitApi.BreakPackAsync(new BreakPackRequestDto(
                SelectedWarehouse.Id,
                product.Id,
                FromUnit.UnitId,
                quantity,
                ToUnit.UnitId,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes,
                ToProductId: IntoOtherProduct ? ToPicker.Selected?.Id : null),
                _session.UserId ?? 1).ConfigureAwait(true);

            StatusMessage = $"Saved {result.DocNo}: {result.FromQty:0.##} {result.FromUnit} became {result.ToQty:0.######} {result.ToUnit}.";
            Notes = null;
            // Called directly rather than through RunAsync, because the gate is already held here.
            // This refreshes the stock text and resets both units to their defaults.
            await LoadChoicesAsync(product.Id, FromChoices, isFrom: true).ConfigureAwait(true);
            await LoadRecentAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures from the server call surface as a rejection, which keeps the entered values
            // for another attempt.
            Reject(ex.Message);
        }
    }
}
