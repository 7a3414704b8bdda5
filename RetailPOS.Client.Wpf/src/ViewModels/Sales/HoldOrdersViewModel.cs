using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// Drives HoldOrdersView — lists every held order and lets the user pick
/// one to resume or delete.
/// </summary>
public partial class HoldOrdersViewModel : ObservableObject
{
    private readonly ISalesApiClient _salesApi;
    private readonly PermissionContext _permissions;
    private readonly IShellNavigationService _nav;
    private readonly LocalizationService _loc;

    // Serializes the load, resume and delete operations so they never overlap.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<HeldOrderSummaryDto> HeldOrders { get; } = new();

    /// <summary>"Held Orders (n)" — re-evaluates the bindable text, not the
    /// format string itself, when the collection changes.</summary>
    public string HeldOrdersHeaderText =>
        string.Format(_loc["HoldOrders.HeldOrdersCount"], HeldOrders.Count);

    [ObservableProperty]
    private HeldOrderSummaryDto? selectedOrder;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    public HoldOrdersViewModel(
        ISalesApiClient salesApi,
        PermissionContext permissions,
        IShellNavigationService nav,
        LocalizationService loc)
    {
        _salesApi = salesApi;
        _permissions = permissions;
        _nav = nav;
        _loc = loc;

        // The header text is computed, so every add, remove and clear has to raise it again. A
        // language change does too, because the format string is localized.
        HeldOrders.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HeldOrdersHeaderText));
        WeakEvents.Language(_loc, this, vm => vm.OnPropertyChanged(nameof(HeldOrdersHeaderText)));

        // This initial load is fire-and-forget but still goes through the gate. Any Load, Resume
        // or Delete issued before it finishes waits for it. LoadCoreAsync catches every exception,
        // so the discarded task does not fault.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    /// <summary>Awaits `operation` under the shared DB gate.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // There is no timeout or cancellation here. Later operations queue behind the current one
        // and are not dropped.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    [RelayCommand]
    private void BackToSales()
    {
        var salesVm = _nav.CreateInNewScope<SalesInvoiceViewModel>();
        _nav.ShowViewModel(salesVm, "Sales Invoice");
    }

    private async Task LoadCoreAsync()
    {
        IsBusy = true;
        try
        {
            var orders = await _salesApi.GetHeldOrdersAsync();
            // The list is cleared only after the fetch succeeds. If the fetch fails, the previous
            // rows stay visible next to the error.
            HeldOrders.Clear();
            foreach (var order in orders)
            {
                HeldOrders.Add(order);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load held orders: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Server-first resume in two steps: on success the order is opened in a
    /// new Sales Invoice tab with every line restored and editable.
    /// </summary>
    [RelayCommand]
    private Task ResumeAsync(HeldOrderSummaryDto order) => RunExclusiveAsync(() => ResumeCoreAsync(order));

    private async Task ResumeCoreAsync(HeldOrderSummaryDto order)
    {
        // Permission is checked inside the gate but before IsBusy is set, so a refused attempt
        // never shows busy.
        if (!_permissions.CanAdd(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to process sales.";
            return;
        }

        IsBusy = true;
        try
        {
            // Step 1: resume it on the server.
            var heldOrder = await _salesApi.ResumeHeldOrderAsync(order.Id);

            // Step 2: rebuild it into a fresh Sales Invoice in its own scope.
            var salesVm = _nav.CreateInNewScope<SalesInvoiceViewModel>();
            // This runs only after the server resume has succeeded. A failure from here on just
            // sets the status message.
            await salesVm.LoadHeldOrderAsync(heldOrder);
            _nav.ShowViewModel(salesVm, "Sales Invoice - Resuming " + heldOrder.InvoiceNo);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not resume this order: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Discards an order that will never be sold — deleted on the server and
    /// dropped from this list.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync(HeldOrderSummaryDto order) => RunExclusiveAsync(() => DeleteCoreAsync(order));

    private async Task DeleteCoreAsync(HeldOrderSummaryDto order)
    {
        if (!_permissions.CanDelete(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to delete held orders.";
            return;
        }

        // The confirmation dialog is shown while the gate is held, so queued operations wait until
        // it closes.
        if (AppDialog.Show(
            $"Delete held order {order.InvoiceNo}? This cannot be undone.",
            "Delete Held Order",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _salesApi.DeleteHeldOrderAsync(order.Id);
            // The row is removed locally only after the server delete succeeds. If the delete
            // fails, the row stays in the list.
            HeldOrders.Remove(order);
            StatusMessage = $"Held order {order.InvoiceNo} deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not delete: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
