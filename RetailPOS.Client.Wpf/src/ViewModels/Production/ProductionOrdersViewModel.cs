/*
 * Drives a production-orders screen. The constructor loads active recipes (BOMs), warehouses and
 * existing orders. While the create form is filled in, material availability is previewed. The
 * create, complete and cancel commands run against the production API. Those three commands check
 * a permission before calling the server, report the outcome through StatusMessage, and increment
 * ShakeSignal when they refuse or fail. After each successful create, complete or cancel, the
 * order list is reloaded from the server. The select command fills SelectedOrder, and complete and
 * cancel act on that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Production;

public partial class ProductionOrdersViewModel : ObservableObject
{
    private readonly IProductionApiClient _productionApi;
    private readonly IStockTransferApiClient _warehouseApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Each availability refresh increments this counter. A reply is applied only if no newer
    /// refresh has started since its request went out.
    /// </summary>
    private int _availabilityVersion;

    public ObservableCollection<ProductionOrderListItemDto> Orders { get; } = new();
    public ObservableCollection<BomListItemDto> BomOptions { get; } = new();
    public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();
    public ObservableCollection<MaterialAvailabilityDto> AvailabilityCheck { get; } = new();

    // Create-order form.
    [ObservableProperty]
    private BomListItemDto? newOrderBom;

    [ObservableProperty]
    private decimal newOrderQty = 1;

    [ObservableProperty]
    private WarehouseDto? newOrderWarehouse;

    [ObservableProperty]
    private DateTime newOrderScheduledDate;

    [ObservableProperty]
    private string? newOrderNotes;

    // Detail / actions.
    [ObservableProperty]
    private ProductionOrderResultDto? selectedOrder;

    [ObservableProperty]
    private bool isCancelPromptOpen;

    [ObservableProperty]
    private string cancelReasonInput = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Incremented on every rejected or failed action, so each one raises a fresh property change
    /// even when StatusMessage ends up with the same text as before.
    /// </summary>
    [ObservableProperty]
    private int shakeSignal;

    public ProductionOrdersViewModel(
        IProductionApiClient productionApi,
        IStockTransferApiClient warehouseApi,
        PermissionContext permissions)
    {
        _productionApi = productionApi;
        _warehouseApi = warehouseApi;
        _permissions = permissions;
        // Defaults the scheduled date to today. Creating an order resets the other form fields but
        // leaves this date as it is.
        NewOrderScheduledDate = DateTime.Today;
        // The task is not awaited. A failed load is caught inside and reported through StatusMessage,
        // while the finally block still turns IsBusy off.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var boms = await _productionApi.GetBomsAsync();
            BomOptions.Clear();
            // Only active BOMs are offered as recipes; inactive ones are filtered out here.
            foreach (var b in boms.Where(b => b.IsActive)) BomOptions.Add(b);

            var warehouses = await _warehouseApi.GetWarehousesAsync();
            WarehouseOptions.Clear();
            foreach (var w in warehouses) WarehouseOptions.Add(w);

            // Orders load last, after both option lists. An exception at any step skips the
            // remaining loads, and only the catch message is shown.
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load production data: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadOrdersAsync()
    {
        var orders = await _productionApi.GetProductionOrdersAsync();
        // Clearing and re-adding keeps the same collection instance that the view is bound to.
        Orders.Clear();
        foreach (var o in orders) Orders.Add(o);
    }

    /// <summary>
    /// Any change to recipe, quantity or warehouse starts a new availability check. The task is
    /// discarded because RefreshAvailabilityAsync swallows its own exceptions.
    /// </summary>
    partial void OnNewOrderBomChanged(BomListItemDto? value) => _ = RefreshAvailabilityAsync();
    partial void OnNewOrderQtyChanged(decimal value) => _ = RefreshAvailabilityAsync();
    partial void OnNewOrderWarehouseChanged(WarehouseDto? value) => _ = RefreshAvailabilityAsync();

    private async Task RefreshAvailabilityAsync()
    {
        // The version increment and the clear happen before the guard, so an incomplete form still
        // empties the preview and outdates any check in flight. Example: selecting a warehouse
        // starts check 2, and then setting quantity to 0 makes the version 3. Check 2's reply is
        // then dropped.
        var version = ++_availabilityVersion;
        AvailabilityCheck.Clear();
        if (NewOrderBom is null || NewOrderWarehouse is null || NewOrderQty <= 0) return;

        try
        {
            // Each selection change starts another check without cancelling the previous one. A
            // reply from an earlier check is discarded once a newer check has started.
            var results = await _productionApi.CheckMaterialAvailabilityAsync(NewOrderBom.Id, NewOrderQty, NewOrderWarehouse.Id);
            if (version != _availabilityVersion) return;
            foreach (var r in results) AvailabilityCheck.Add(r);
        }
        catch
        {
            // Availability preview is best-effort; submitting the order surfaces the real outcome.
        }
    }

    /// <summary>
    /// Validation runs in this order: permission, then recipe and warehouse, then quantity. Each
    /// failed check returns before any server call.
    /// </summary>
    [RelayCommand]
    private async Task CreateOrderAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Production))
        {
            StatusMessage = "You don't have permission to create production orders.";
            ShakeSignal++;
            return;
        }

        if (NewOrderBom is null || NewOrderWarehouse is null)
        {
            StatusMessage = "Pick a recipe and a warehouse first.";
            ShakeSignal++;
            return;
        }

        if (NewOrderQty <= 0)
        {
            StatusMessage = "Quantity to produce must be greater than zero.";
            ShakeSignal++;
            return;
        }

        try
        {
            var dto = new CreateProductionOrderDto(
                NewOrderBom.Id, NewOrderQty, NewOrderWarehouse.Id, NewOrderScheduledDate, NewOrderNotes);
            var created = await _productionApi.CreateProductionOrderAsync(dto);
            StatusMessage = $"Created {created.OrderNo}.";
            // Setting the recipe to null fires its change handler. That handler bumps the version
            // and clears the preview, which also outdates any check still running.
            NewOrderBom = null;
            NewOrderQty = 1;
            NewOrderWarehouse = null;
            NewOrderNotes = null;
            AvailabilityCheck.Clear();
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not create order: {ex.Message}";
            ShakeSignal++;
        }
    }

    [RelayCommand]
    private async Task SelectOrderAsync(ProductionOrderListItemDto order)
    {
        // A failed fetch leaves the previous selection in place.
        try
        {
            // The clicked list item only supplies the Id. The full order detail is fetched from
            // the server and replaces SelectedOrder.
            var detail = await _productionApi.GetProductionOrderByIdAsync(order.Id);
            SelectedOrder = detail;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load order: {ex.Message}";
            ShakeSignal++;
        }
    }

    [RelayCommand]
    private async Task CompleteOrderAsync()
    {
        // With no selection the command returns silently, without a message or a shake.
        if (SelectedOrder is null) return;

        // Completing needs Approve permission on Production, whereas cancelling needs Edit.
        if (!_permissions.CanApprove(PermissionModule.Production))
        {
            StatusMessage = "You don't have permission to complete production orders.";
            ShakeSignal++;
            return;
        }

        try
        {
            var completed = await _productionApi.CompleteProductionOrderAsync(SelectedOrder.Id);
            SelectedOrder = completed;
            // The message uses the order returned by the server, not the previously selected copy.
            StatusMessage = $"{completed.OrderNo} completed - {completed.QtyToProduce} {completed.OutputUnitAbbreviation} of {completed.FinishedProductName} produced.";
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not complete: {ex.Message}";
            ShakeSignal++;
        }
    }

    [RelayCommand]
    private void OpenCancelPrompt()
    {
        // The reason is cleared on every open, so text from an earlier prompt is not resubmitted.
        CancelReasonInput = string.Empty;
        IsCancelPromptOpen = true;
    }

    [RelayCommand]
    private void CancelPrompt() => IsCancelPromptOpen = false;

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        if (SelectedOrder is null) return;

        if (!_permissions.CanEdit(PermissionModule.Production))
        {
            StatusMessage = "You don't have permission to cancel production orders.";
            ShakeSignal++;
            return;
        }

        // An empty or whitespace-only reason is rejected, and the prompt stays open.
        if (string.IsNullOrWhiteSpace(CancelReasonInput))
        {
            StatusMessage = "A reason is required to cancel this order.";
            ShakeSignal++;
            return;
        }

        try
        {
            var cancelled = await _productionApi.CancelProductionOrderAsync(SelectedOrder.Id, CancelReasonInput);
            SelectedOrder = cancelled;
            // The prompt closes only after the server accepts the cancellation. On failure it
            // stays open with the typed reason intact.
            IsCancelPromptOpen = false;
            StatusMessage = $"{cancelled.OrderNo} cancelled.";
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not cancel: {ex.Message}";
            ShakeSignal++;
        }
    }
}
