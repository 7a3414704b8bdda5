/*
 * Runs the restaurant floor screen. On construction it asks the server whether this terminal
 * already has an open shift and records the answer in the session, then loads the table list into
 * Tables. Operators can open a shift with a starting cash amount, pick a table, or start a
 * takeaway or delivery order. Each order path needs an open shift and a logged-in user in the
 * session. It gets a RestaurantOrderDto from the order API, and the result goes to a new
 * RestaurantOrderViewModel, which is initialized before the shell shows it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Converters;

namespace RetailPOS.Client.Wpf.ViewModels.Restaurant;

public partial class RestaurantFloorViewModel : ObservableObject
{
    private readonly IRestaurantTableApiClient _tableApi;
    private readonly IRestaurantOrderApiClient _orderApi;
    private readonly IShiftApiClient _shiftApi;
    private readonly IShellNavigationService _shellNav;
    /// <summary>
    /// Supplies TerminalId, UserId and OpenShiftSessionId. This class also writes the open shift id
    /// back through SetOpenShift.
    /// </summary>
    private readonly UserSessionService _session;
    private readonly RetailPOS.Client.Wpf.Services.LocalizationService _loc;

    public ObservableCollection<RestaurantTableDto> Tables { get; } = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? statusMessage;

    /// <summary>True when the terminal has no open shift yet.</summary>
    [ObservableProperty]
    private bool needsShiftOpen;

    /// <summary>
    /// Starting cash value offered when opening a shift, sent unchanged in OpenShiftRequestDto.
    /// </summary>
    [ObservableProperty]
    private decimal openingCashInput = 5000m;

    public RestaurantFloorViewModel(IRestaurantTableApiClient tableApi, IRestaurantOrderApiClient orderApi, IShiftApiClient shiftApi, IShellNavigationService shellNav, UserSessionService session, RetailPOS.Client.Wpf.Services.LocalizationService loc)
    {
        _tableApi = tableApi;
        _orderApi = orderApi;
        _shiftApi = shiftApi;
        _shellNav = shellNav;
        _session = session;
        _loc = loc;

        // Fire-and-forget start: the constructor returns before the shift check and table load
        // finish, and InitializeAsync reports its own failures through StatusMessage.
        _ = InitializeAsync();
    }

    /// <summary>
    /// The shift lookup runs before the table load, so NeedsShiftOpen is already set if only the
    /// table load fails.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            int? existingShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (existingShiftId.HasValue) _session.SetOpenShift(existingShiftId.Value);
            NeedsShiftOpen = !existingShiftId.HasValue;

            await LoadAsync();
        }
        catch (Exception ex)
        {
            // If a shift id was recorded before the failure, the prompt stays hidden. It returns
            // only when no shift is known.
            if (!_session.OpenShiftSessionId.HasValue) NeedsShiftOpen = true;
            StatusMessage = "Could not load the floor: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        // Opening a shift needs the user id, so the API is not called without one.
        if (!_session.UserId.HasValue)
        {
            StatusMessage = "No user session found - please log in again.";
            return;
        }

        IsBusy = true;
        try
        {
            var shiftId = await _shiftApi.OpenShiftAsync(
                new OpenShiftRequestDto(_session.TerminalId, _session.UserId.Value, OpeningCashInput));
            _session.SetOpenShift(shiftId);
            NeedsShiftOpen = false;
            StatusMessage = $"Shift opened with {CurrencyDisplay.Symbol} {OpeningCashInput:N2} starting cash.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open shift: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var tables = await _tableApi.GetAllTablesAsync();
            // Clearing and re-adding refills the same collection instance, so bound views keep
            // their binding and see the new rows.
            Tables.Clear();
            foreach (var t in tables) Tables.Add(t);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SelectTableAsync(RestaurantTableDto table)
    {
        // The shift check comes first, so with neither a shift nor a user the shift message is the
        // one shown.
        if (!_session.OpenShiftSessionId.HasValue)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before taking orders.";
            return;
        }
        if (!_session.UserId.HasValue)
        {
            StatusMessage = "No user session found - please log in again.";
            return;
        }

        RestaurantOrderDto order;
        // A table whose OpenOrderId is set resumes its existing order, fetched by table id.
        // Otherwise a new dine-in order is opened for that table, the current shift and the user.
        if (table.OpenOrderId.HasValue)
        {
            order = await _orderApi.GetOpenOrderForTableAsync(table.Id);
        }
        else
        {
            var request = new OpenRestaurantOrderDto(
                table.Id,
                _session.OpenShiftSessionId.Value,
                _session.UserId.Value,
                1,
                "DineIn",
                null,
                null);
            order = await _orderApi.OpenOrderAsync(request);
        }

        // The localized resource string is used as a format with the table name as its {0}
        // argument.
        await NavigateToOrderAsync(order, string.Format(_loc["Restaurant.TableNamePrefix"], table.Name));
    }

    private async Task NavigateToOrderAsync(RestaurantOrderDto order, string screenTitle)
    {
        // Each order screen gets its own instance from a new scope. It loads the order before
        // ShowViewModel, so it appears already populated.
        var orderViewModel = _shellNav.CreateInNewScope<RestaurantOrderViewModel>();
        await orderViewModel.InitializeAsync(order);
        _shellNav.ShowViewModel(orderViewModel, screenTitle);
    }

    [RelayCommand]
    private async Task NewTakeAwayOrderAsync()
    {
        if (!_session.OpenShiftSessionId.HasValue)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before taking orders.";
            return;
        }
        if (!_session.UserId.HasValue)
        {
            StatusMessage = "No user session found - please log in again.";
            return;
        }

        // A takeaway order has no table, so the first argument is null. Its title uses OrderNo,
        // which is known only after the server opens the order.
        var order = await _orderApi.OpenOrderAsync(new OpenRestaurantOrderDto(
            null,
            _session.OpenShiftSessionId.Value,
            _session.UserId.Value,
            1,
            "TakeAway",
            null,
            null));
        await NavigateToOrderAsync(order, string.Format(_loc["Restaurant.TakeawayOrderTitle"], order.OrderNo));
    }

    [RelayCommand]
    private async Task NewDeliveryOrderAsync()
    {
        if (!_session.OpenShiftSessionId.HasValue)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before taking orders.";
            return;
        }
        if (!_session.UserId.HasValue)
        {
            StatusMessage = "No user session found - please log in again.";
            return;
        }

        // Same flow as takeaway except for the order type "Delivery" and the delivery title
        // resource.
        var order = await _orderApi.OpenOrderAsync(new OpenRestaurantOrderDto(
            null,
            _session.OpenShiftSessionId.Value,
            _session.UserId.Value,
            1,
            "Delivery",
            null,
            null));
        await NavigateToOrderAsync(order, string.Format(_loc["Restaurant.DeliveryOrderTitle"], order.OrderNo));
    }
}
