/*
 * Loads the pending booked orders and a dated history of booked orders, then lets the user approve
 * or reject one. The constructor starts an initialization it does not await: it finds the open
 * shift on this terminal, fills the warehouse choices, and then loads both lists. Approving needs
 * approve permission, an open shift id and a chosen warehouse. It sends the order, warehouse and
 * shift ids, then reloads. Rejecting needs edit permission and a non-blank reason. Every outcome,
 * failures included, ends up as text in StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Distribution
{
    // Reviews orders booked from distribution route stops and approves them
    // (which creates a real sale) or rejects them with a reason.
    public partial class BookedOrdersApprovalViewModel : ObservableObject
    {
        private readonly IDistributionApiClient _api;
        private readonly IShiftApiClient _shiftApi;
        private readonly IStockTransferApiClient _warehouseApi;
        private readonly UserSessionService _session;
        private readonly PermissionContext _permissions;

        /// <summary>
        /// Refilled on every load with no date filter, while History only covers FromDate through
        /// ToDate.
        /// </summary>
        public ObservableCollection<BookedOrderResultDto> PendingOrders { get; } = new();
        public ObservableCollection<BookedOrderResultDto> History { get; } = new();
        public ObservableCollection<WarehouseDto> WarehouseOptions { get; } = new();

        [ObservableProperty] private BookedOrderResultDto? selectedOrder;
        [ObservableProperty] private DateTime fromDate;
        [ObservableProperty] private DateTime toDate;
        /// <summary>
        /// One reason box shared by all orders; it is cleared only after a successful reject, so a
        /// failed reject keeps the text for a retry.
        /// </summary>
        [ObservableProperty] private string rejectionReason = string.Empty;
        /// <summary>
        /// Stays null when the terminal has no open shift, or when initialization threw before
        /// setting it; approval is blocked while it is null.
        /// </summary>
        [ObservableProperty] private int? openShiftId;
        [ObservableProperty] private WarehouseDto? selectedWarehouse;
        [ObservableProperty] private string? statusMessage;
        [ObservableProperty] private bool isBusy;

        public BookedOrdersApprovalViewModel(
            IDistributionApiClient api, IShiftApiClient shiftApi, IStockTransferApiClient warehouseApi,
            UserSessionService session, PermissionContext permissions)
        {
            _api = api;
            _shiftApi = shiftApi;
            _warehouseApi = warehouseApi;
            _session = session;
            _permissions = permissions;
            // The default window is the last seven days: today minus 7 through today.
            FromDate = DateTime.Today.AddDays(-7);
            ToDate = DateTime.Today;
            // The task is discarded, but InitializeAsync catches its own exceptions and reports
            // them in StatusMessage.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // The shift is looked up first, so if this call throws, neither the warehouses nor
                // the lists get loaded.
                OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
                var warehouses = await _warehouseApi.GetWarehousesAsync();
                WarehouseOptions.Clear();
                foreach (var w in warehouses) WarehouseOptions.Add(w);
                // Prefers the main warehouse, otherwise takes the first one; it is null when no
                // warehouses came back, which blocks approval.
                SelectedWarehouse = WarehouseOptions.FirstOrDefault(w => w.IsMainWarehouse) ?? WarehouseOptions.FirstOrDefault();
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = "Could not load shift or warehouses: " + ex.Message; }
        }

        [RelayCommand]
        private async Task LoadAsync()
        {
            // A reversed range clears only History and makes no server call, so PendingOrders
            // keeps its last contents.
            if (FromDate > ToDate)
            {
                StatusMessage = "'From' date is after 'To' date - swap them to see results.";
                History.Clear();
                return;
            }
            var pending = await _api.GetPendingBookedOrdersAsync();
            PendingOrders.Clear();
            foreach (var o in pending) PendingOrders.Add(o);

            var history = await _api.SearchBookedOrdersAsync(FromDate, ToDate);
            History.Clear();
            foreach (var o in history) History.Add(o);
        }

        [RelayCommand]
        private async Task ApproveAsync(BookedOrderResultDto? order)
        {
            // Approving checks CanApprove, while rejecting checks CanEdit, so a user may be
            // allowed one and not the other.
            if (!_permissions.CanApprove(PermissionModule.BookedOrders))
            {
                StatusMessage = "You don't have permission to approve booked orders.";
                return;
            }
            if (OpenShiftId is null)
            {
                StatusMessage = "No shift is open on this terminal. Open a shift before approving orders - approving genuinely creates a real sale.";
                return;
            }
            if (SelectedWarehouse is null)
            {
                StatusMessage = "Select which warehouse this order ships from first.";
                return;
            }
            // Set only after every check has passed; the finally block resets it whether the call
            // succeeds or throws.
            IsBusy = true;
            try
            {
                // The open shift id ties the created sale to that shift, and the warehouse id says
                // where the order ships from.
                var sale = await _api.ApproveBookedOrderAsync(order!.Id, SelectedWarehouse.Id, OpenShiftId.Value);
                StatusMessage = $"Approved - invoice {sale.InvoiceNo} created for {order.CustomerName}.";
                // The reload refreshes both lists so the pending list reflects the approval.
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = "Could not approve: " + ex.Message; }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private async Task RejectAsync(BookedOrderResultDto? order)
        {
            if (!_permissions.CanEdit(PermissionModule.BookedOrders))
            {
                StatusMessage = "You don't have permission to reject booked orders.";
                return;
            }
            if (string.IsNullOrWhiteSpace(RejectionReason))
            {
                StatusMessage = "Enter a reason for rejecting this order.";
                return;
            }
            // As with approve, failures here are caught and shown in StatusMessage. The reason
            // is sent trimmed; whitespace-only was rejected above.
            try
            {
                await _api.RejectBookedOrderAsync(order!.Id, new RejectBookedOrderDto(RejectionReason.Trim()));
                StatusMessage = $"Rejected order for {order.CustomerName}.";
                // Cleared before the reload so the next order starts with an empty reason.
                RejectionReason = string.Empty;
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = "Could not reject: " + ex.Message; }
        }
    }
}
