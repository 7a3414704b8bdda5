/*
 * Backs a fuel-station shop screen that sells merchandise from a cart, sells single service
 * tickets, records oil changes, sends service reminders and edits the service and combo lists.
 * LoadAsync fills the product, service and combo collections from the routine API and the settings
 * store. Each sale or save posts through the API clients and reports its outcome or any exception
 * text in StatusMessage. SellAsync and SaveListsAsync reload afterwards, so the screen shows the
 * server's current lists. The payment mode and the user id from the session are shared by every
 * posting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Daily shop operation — service tickets (wash/oil/etc.) and convenience-shop merchandise.</summary>
public partial class ShopServicesViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly IShiftApiClient _shifts;
    private readonly ISystemSettingsApiClient _settings;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    /// <summary>
    /// Item picked for AddToCart; the quantity comes from QtyText, which is parsed only when a line
    /// is added.
    /// </summary>
    [ObservableProperty] private ShopProductDto? product;
    [ObservableProperty] private string qtyText = "1";
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private string? vehicleNo;
    [ObservableProperty] private string? oilVehicle;
    [ObservableProperty] private string? oilPhone;
    [ObservableProperty] private string oilKmText = string.Empty;
    [ObservableProperty] private string oilNextKmText = string.Empty;
    /// <summary>
    /// Defaults to three months after the date the view model is built, and saving an oil change
    /// does not reset it.
    /// </summary>
    [ObservableProperty] private DateTime? oilNextDate = DateTime.Today.AddMonths(3);
    [ObservableProperty] private string oilChargeText = string.Empty;
    [ObservableProperty] private string? oilUsed;
    [ObservableProperty] private string servicesText = string.Empty;
    [ObservableProperty] private string combosText = string.Empty;
    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Its first entry matches the default PaymentMode of "Cash".
    /// </summary>
    public IReadOnlyList<string> PaymentModes { get; } = ["Cash", "Card", "Wallet"];

    public ObservableCollection<ShopProductDto> Products { get; } = new();
    public ObservableCollection<CartLine> Cart { get; } = new();
    public ObservableCollection<ServicePriceDto> Services { get; } = new();
    public ObservableCollection<ComboRuleDto> Combos { get; } = new();

    /// <summary>
    /// Cart changes do not raise a change for this computed sum, so each method that edits Cart
    /// raises it by hand.
    /// </summary>
    public decimal CartTotal => Cart.Sum(c => c.Total);

    public ShopServicesViewModel(IPumpRoutineApiClient routine, IShiftApiClient shifts, ISystemSettingsApiClient settings,
        UserSessionService session, PermissionContext permissions, LocalizationService loc)
    {
        _routine = routine;
        _shifts = shifts;
        _settings = settings;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // Starts loading without awaiting it, so the collections fill in after the constructor
        // returns.
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Each list is cleared before it is refilled. If a call throws, the lists filled up to
            // that point keep their new contents and the rest stay empty.
            Products.Clear();
            foreach (var p in await _routine.GetShopProductsAsync()) Products.Add(p);
            Services.Clear();
            foreach (var s in await _routine.GetServicePricesAsync())
            {
                Services.Add(s);
            }
            Combos.Clear();
            foreach (var c in await _routine.GetComboRulesAsync())
            {
                Combos.Add(c);
            }
            // Builds one "Name=Price" line per service with at most two decimals; a price of 10.00
            // shows as "Wash=10" and 12.50 as "Wash=12.5".
            ServicesText = string.Join("\n", Services.Select(s => $"{s.Name}={s.Price:0.##}"));
            CombosText = await _settings.GetValueAsync("FuelStation.ComboRules") ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void AddToCart()
    {
        // Quantities may be fractional, such as 1.5, but zero, negative or unparsable text is
        // rejected.
        if (Product is null || !decimal.TryParse(QtyText, out var qty) || qty <= 0)
        {
            StatusMessage = _loc["Shop.PickItem"];
            return;
        }
        // Adding the same product twice creates a second line instead of merging it with the
        // first.
        Cart.Add(new CartLine(Product, qty));
        QtyText = "1";
        OnPropertyChanged(nameof(CartTotal));
    }

    [RelayCommand]
    private void RemoveFromCart(CartLine? line)
    {
        if (line is null)
        {
            return;
        }
        Cart.Remove(line);
        OnPropertyChanged(nameof(CartTotal));
    }

    [RelayCommand]
    private async Task SellAsync()
    {
        // Either add right, for the POS or the missing module, is enough to sell.
        if (!_permissions.CanAdd(PermissionModule.FuelStationPOS) && !_permissions.CanAdd(PermissionModule.FuelStationMissing))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (Cart.Count == 0)
        {
            StatusMessage = _loc["Shop.PickItem"];
            return;
        }
        try
        {
            // A sale needs an open shift on this terminal; without one nothing is posted and the
            // cart is kept.
            int? shift = await _shifts.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            if (shift is null)
            {
                StatusMessage = _loc["CashDrops.NoShift"];
                return;
            }
            // Each line sends the product's price as held in the loaded list, and a missing user
            // id is sent as 0.
            string receipt = await _routine.RecordShopSaleAsync(new ShopSaleDto(
                shift.Value,
                Cart.Select(c => new ShopSaleLineDto(c.Product.ProductId, c.Qty, c.Product.Price)).ToList(),
                PaymentMode, _session.UserId ?? 0));
            // The message is formatted before Cart.Clear, so it reports the total of the cart just
            // sold.
            StatusMessage = string.Format(_loc["Shop.Sold"], receipt, CartTotal.ToString("N2"));
            Cart.Clear();
            OnPropertyChanged(nameof(CartTotal));
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SellServiceAsync(ServicePriceDto? service)
    {
        if (service is null)
        {
            return;
        }
        try
        {
            // VehicleNo may be null; it goes to the API as it is and prints as an empty cell.
            int ticket = await _routine.RecordServiceTicketAsync(new ServiceTicketDto(service.Name, service.Price, VehicleNo, PaymentMode, _session.UserId ?? 0));
            StatusMessage = string.Format(_loc["Shop.TicketDone"], service.Name, service.Price.ToString("N2"));
            SimplePrint.Table(string.Format(_loc["Shop.TicketTitle"], ticket),
                [_loc["Shop.Service"], _loc["Usage.Vehicle"], _loc["Common.Amount"], _loc["Common.Date"]],
                [[service.Name, VehicleNo ?? "", service.Price.ToString("N2"), DateTime.Now.ToString("g")]]);
            // The vehicle is cleared only after the ticket has been recorded and printed, so a
            // failure keeps it for a retry.
            VehicleNo = null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveOilChangeAsync()
    {
        // Only the current reading is required; an empty or negative value stops the save.
        if (!decimal.TryParse(OilKmText, out var km) || km < 0)
        {
            StatusMessage = _loc["Shop.BadKm"];
            return;
        }
        // A next-service reading is kept only if it parses and is above zero, otherwise it is sent
        // as null.
        decimal? nextKm = decimal.TryParse(OilNextKmText, out var n) && n > 0 ? n : null;
        // An unparsable charge leaves charge at 0, so the oil change is recorded free of charge.
        decimal.TryParse(OilChargeText, out var charge);
        try
        {
            await _routine.RecordOilChangeAsync(new OilChangeDto(
                OilVehicle ?? "", OilPhone, km, nextKm, OilNextDate, charge, PaymentMode, _session.UserId ?? 0, OilUsed));
            OilVehicle = OilPhone = OilUsed = null;
            OilKmText = OilNextKmText = OilChargeText = string.Empty;
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SendRemindersAsync()
    {
        try
        {
            string done = _loc["Collections.RemindersSent"];
            int queued = await _routine.SendServiceRemindersAsync();
            StatusMessage = string.Format(done, queued);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
    [RelayCommand]
    private async Task SaveListsAsync()
    {
        // Changing the lists requires the approve right on the missing module, which is stricter
        // than the add right that selling requires.
        if (!_permissions.CanApprove(PermissionModule.FuelStationMissing))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // Carriage returns are removed so lines entered with Windows line endings are stored
            // separated by "\n" alone.
            await _settings.SetValueAsync("FuelStation.Services", ServicesText.Replace("\r", ""));
            await _settings.SetValueAsync("FuelStation.ComboRules", CombosText.Replace("\r", ""));
            // After the reload, ServicesText is rebuilt from the prices the API returns, not from
            // the text that was typed.
            await LoadAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
