/*
 * Shows the held sales orders fetched from the sales API and lets the user reload, resume or
 * delete them, or go back to the sales invoice screen. Each command routes its work through
 * RunExclusiveAsync, so loads, resumes and deletes run one after another on the shared HeldOrders
 * collection and IsBusy flag. Resuming opens a new SalesInvoiceViewModel in its own scope and
 * fills it with the order the API returns. Deleting removes the row locally once the API call
 * succeeds. Failures are reported through StatusMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class HoldOrdersViewModel : ObservableObject
{
    private readonly ISalesApiClient _salesApi;
    private readonly PermissionContext _permissions;
    private readonly IShellNavigationService _nav;
    private readonly LocalizationService _loc;
    // One DB operation at a time, so an overlapping reload and resume/delete cannot race.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<HeldOrderSummaryDto> HeldOrders { get; } = new();

    [ObservableProperty] private HeldOrderSummaryDto? selectedOrder;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;

    public HoldOrdersViewModel(ISalesApiClient salesApi, PermissionContext permissions, IShellNavigationService nav, LocalizationService loc)
    {
        _salesApi = salesApi;
        _permissions = permissions;
        _nav = nav;
        _loc = loc;

        // The header shows the row count, so every add, remove or clear must refresh it.
        HeldOrders.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HeldOrdersHeaderText));
        // Refreshes the header when the language changes, because its format string comes from the
        // localization service.
        WeakEvents.Language<HoldOrdersViewModel>(_loc, this, static vm => vm.OnPropertyChanged(nameof(HeldOrdersHeaderText)));

        // Starts the first load without awaiting it; LoadCoreAsync catches its own errors, so the
        // discarded task does not carry exceptions.
        _ = RunExclusiveAsync(LoadCoreAsync);
    }

    public string HeldOrdersHeaderText => string.Format(_loc["HoldOrders.HeldOrdersCount"], HeldOrders.Count);

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Release sits in finally so that a failed operation still frees the gate for the next
        // one.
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
            var list = await _salesApi.GetHeldOrdersAsync();
            // The list is replaced as a whole; each Clear and Add raises CollectionChanged and so
            // refreshes the header.
            HeldOrders.Clear();
            foreach (var h in list) HeldOrders.Add(h);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load held orders: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task ResumeAsync(HeldOrderSummaryDto? order) =>
        RunExclusiveAsync(() => ResumeCoreAsync(order));

    private async Task ResumeCoreAsync(HeldOrderSummaryDto? order)
    {
        // Checked before IsBusy is set, so a refused resume leaves the busy state untouched.
        if (!_permissions.CanAdd(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to process sales.";
            return;
        }

        IsBusy = true;
        try
        {
            var heldOrder = await _salesApi.ResumeHeldOrderAsync(order!.Id);
            // A new scope gives the resumed invoice its own services, apart from any invoice
            // already open.
            var salesVm = _nav.CreateInNewScope<SalesInvoiceViewModel>();
            await salesVm.LoadHeldOrderAsync(heldOrder);
            _nav.ShowViewModel(salesVm, "Sales Invoice - Resuming " + heldOrder.InvoiceNo);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not resume this order: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task DeleteAsync(HeldOrderSummaryDto? order) =>
        RunExclusiveAsync(() => DeleteCoreAsync(order));

    private async Task DeleteCoreAsync(HeldOrderSummaryDto? order)
    {
        if (!_permissions.CanDelete(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to delete held orders.";
            return;
        }

        // The dialog is shown while the gate is held, so a reload or another command waits until
        // the user answers.
        var confirm = AppDialog.Show(
            $"Delete held order {order!.InvoiceNo}? This cannot be undone.",
            "Delete Held Order",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await _salesApi.DeleteHeldOrderAsync(order.Id);
            // The row is removed locally only after the API delete succeeds; if the delete fails,
            // the row stays and the catch reports why.
            HeldOrders.Remove(order);
            StatusMessage = $"Held order {order.InvoiceNo} deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not delete: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
}
