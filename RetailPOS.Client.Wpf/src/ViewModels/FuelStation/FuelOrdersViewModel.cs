/*
 * Backs the fuel replenishment screen, which shows reorder suggestions, places fuel orders, lists
 * the order book and edits three ordering settings. The constructor starts loading without waiting
 * for it: suppliers are loaded and the first one is selected, the settings are read, and then the
 * reorder suggestions and orders are fetched. Picking a suggestion fills in the liters and cost.
 * Any change to the supplier, liters or cost re-runs a server-side funding check, and toggling
 * OpenOnly reloads only the order list. Both commands check permissions and input before calling
 * the server, and each one finishes by reloading data.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Replenishment: fuel reorder suggestions, one-click fuel order,
/// and the order book with its fuel-funding check.</summary>
public partial class FuelOrdersViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly ISupplierApiClient _suppliers;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public FuelOrdersViewModel(
        IPumpRoutineApiClient routine,
        ISupplierApiClient suppliers,
        ISystemSettingsApiClient settings,
        PermissionContext permissions,
        LocalizationService loc)
    {
        _routine = routine;
        _suppliers = suppliers;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        // The returned task is discarded, so the constructor returns before any data arrives;
        // InitAsync catches its own errors and shows them in StatusMessage.
        _ = InitAsync();
    }

    public ObservableCollection<FuelReorderDto> Reorder { get; } = [];
    public ObservableCollection<FuelOrderDto> Orders { get; } = [];
    public ObservableCollection<SupplierListItemDto> Suppliers { get; } = [];

    [ObservableProperty] private FuelReorderDto? selectedFuel;
    [ObservableProperty] private SupplierListItemDto? supplier;
    [ObservableProperty] private string litersText = string.Empty;
    [ObservableProperty] private string costText = string.Empty;
    /// <summary>
    /// This is evaluated once, when the view model is built, so the default is the day after
    /// construction.
    /// </summary>
    [ObservableProperty] private DateTime? expectedDate = DateTime.Today.AddDays(1);
    [ObservableProperty] private bool openOnly = true;
    [ObservableProperty] private string leadDaysText = string.Empty;
    [ObservableProperty] private string coverDaysText = string.Empty;
    [ObservableProperty] private string tankerSizeText = string.Empty;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? fundingText;
    [ObservableProperty] private bool fundingShort;
    [ObservableProperty] private bool isBusy;

    partial void OnSelectedFuelChanged(FuelReorderDto? value)
    {
        // Clearing the selection leaves the last liters and cost text in place.
        if (value is null) return;
        // With the "0" format a suggestion of 4999.6 shows as "5000". Setting both texts fires two
        // funding checks in turn.
        LitersText = value.SuggestedLiters.ToString("0", CultureInfo.CurrentCulture);
        CostText = value.LastCost.ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// None of these handlers await the task; CheckFundingAsync and LoadOrdersAsync run in the
    /// background.
    /// </summary>
    partial void OnSupplierChanged(SupplierListItemDto? value) => _ = CheckFundingAsync();
    partial void OnLitersTextChanged(string value) => _ = CheckFundingAsync();
    partial void OnCostTextChanged(string value) => _ = CheckFundingAsync();
    partial void OnOpenOnlyChanged(bool value) => _ = LoadOrdersAsync();

    private async Task CheckFundingAsync()
    {
        // The text is parsed with the current culture. A missing supplier, unparsable text, or a
        // value of zero or less hides the funding line instead of calling the server.
        if (Supplier is null || !decimal.TryParse(LitersText, out var liters)
            || liters <= 0 || !decimal.TryParse(CostText, out var cost) || cost <= 0)
        {
            FundingText = null; FundingShort = false; return;
        }
        try
        {
            var f = await _routine.GetFuelOrderFundingAsync(Supplier.Id, liters, cost);
            // ShortBy selects the message template. The template then gets advance, open orders
            // value, order value and shortfall as {0}–{3}, each in "N0" form, so 12500.4 becomes
            // "12,500" under en-US.
            FundingShort = f.ShortBy > 0;
            var fmt = FundingShort ? _loc["Orders.FundingShort"] : _loc["Orders.FundingOk"];
            FundingText = string.Format(fmt, f.Advance.ToString("N0"), f.OpenOrdersValue.ToString("N0"),
                f.OrderValue.ToString("N0"), f.ShortBy.ToString("N0"));
        }
        catch (Exception ex) { FundingText = ex.Message; }
    }

    private async Task InitAsync()
    {
        try
        {
            foreach (var s in await _suppliers.SearchAsync())
                Suppliers.Add(s);
            // Setting Supplier here triggers a funding check, which stops early while the liters
            // box is still empty.
            Supplier = Suppliers.FirstOrDefault();

            // A missing setting falls back to 2 lead days, 5 cover days and an empty tanker size.
            LeadDaysText = await _settings.GetValueAsync("FuelStation.OrderLeadDays") ?? "2";
            CoverDaysText = await _settings.GetValueAsync("FuelStation.OrderCoverDays") ?? "5";
            TankerSizeText = await _settings.GetValueAsync("FuelStation.TankerSizeLiters") ?? string.Empty;

            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // The list is emptied before the fetch, so it stays blank while the request is in
            // flight.
            Reorder.Clear();
            foreach (var r in await _routine.GetFuelReorderAsync())
                Reorder.Add(r);
            // This runs inside LoadAsync's try, so a failure here is also reported through
            // StatusMessage.
            await LoadOrdersAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadOrdersAsync()
    {
        Orders.Clear();
        // When OpenOnly is true, the request asks for open orders only.
        foreach (var o in await _routine.GetFuelOrdersAsync(OpenOnly))
            Orders.Add(o);
    }

    [RelayCommand]
    private async Task PlaceOrderAsync()
    {
        // Placing an order needs add rights on the FuelStation module.
        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (SelectedFuel is null || Supplier is null)
        {
            StatusMessage = _loc["Orders.PickFuelSupplier"];
            return;
        }
        if (!decimal.TryParse(LitersText, out var liters) || liters <= 0)
            { StatusMessage = "Enter the liters to order."; return; }
        // Unlike the funding check, a cost of zero is accepted here.
        if (!decimal.TryParse(CostText, out var cost) || cost < 0)
            { StatusMessage = _loc["Orders.BadCost"]; return; }

        try
        {
            var dto = new CreateFuelOrderDto(
                SelectedFuel.ProductId, Supplier.Id, liters, cost, ExpectedDate, null);
            await _routine.CreateFuelOrderAsync(dto);
            StatusMessage = string.Format(_loc["Orders.Placed"], liters.ToString("N0"),
                SelectedFuel.ProductName, Supplier.Name);
            // Only the order book is refreshed; the reorder suggestions stay as they were.
            await LoadOrdersAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Validates a number box: empty or a non-negative number.
    /// </summary>
    internal static bool IsValidNumber(string t)
        => string.IsNullOrWhiteSpace(t)
           || (decimal.TryParse(t, out var v) && v >= 0);

    /// <summary>
    /// Parses a number box; empty clears the setting.
    /// </summary>
    internal static string NormalizeNumber(string t)
        => string.IsNullOrWhiteSpace(t)
            ? ""
            : decimal.Parse(t).ToString(CultureInfo.InvariantCulture);

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Saving settings needs approve rights, not add rights.
        if (!_permissions.CanApprove(PermissionModule.FuelStation))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // All three boxes are checked before any write, so one bad box means nothing is saved. An
        // empty box is valid.
        if (!IsValidNumber(LeadDaysText) || !IsValidNumber(CoverDaysText) || !IsValidNumber(TankerSizeText))
            { StatusMessage = _loc["Orders.BadSettings"]; return; }
        try
        {
            // The writes run one after another, so a failure partway keeps the keys already
            // written. NormalizeNumber stores invariant text: "2,5" under de-DE becomes "2.5", and
            // an empty box is stored as "".
            await _settings.SetValueAsync("FuelStation.OrderLeadDays", NormalizeNumber(LeadDaysText));
            await _settings.SetValueAsync("FuelStation.OrderCoverDays", NormalizeNumber(CoverDaysText));
            await _settings.SetValueAsync("FuelStation.TankerSizeLiters", NormalizeNumber(TankerSizeText));
        }
        catch (Exception ex) { StatusMessage = ex.Message; return; }
        await LoadAsync();
        // This message replaces any error that LoadAsync put in StatusMessage.
        StatusMessage = _loc["CashDrops.Saved"];
    }
}
