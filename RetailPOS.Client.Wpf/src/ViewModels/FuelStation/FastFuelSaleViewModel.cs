/*
 * Runs a counter fuel sale screen tied to the terminal's open shift. RefreshAsync, started from
 * the constructor without being awaited, loads the open shift id, the fuel price list, the bank
 * accounts and the shift's counter sales, and every later command relies on that state. SellAsync
 * checks the inputs and records the sale through the pump operations client. It then puts the sale
 * at the top of RecentSales, may offer a combo item and print a receipt, and clears the entry
 * fields. Edit and delete act on rows of RecentSales, and the amount and liters fields clear each
 * other so the preview shows a single quantity.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Fast counter fuel sale: the cashier picks a product, gives an amount (or
/// liters) and a payment mode, and the sale is recorded straight into the open
/// shift. A strip of recently sold fuel below lets him correct or delete one
/// on the spot.
/// </summary>
public partial class FastFuelSaleViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly IShiftApiClient _shiftApi;
    private readonly IAccountingApiClient _accountingApi;
    private readonly IReceiptPrinter _printer;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Yes/no prompt shown before deleting a sale and when offering a combo item.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// Asks for the corrected liters of a sale and returns null when the cashier cancels, which
    /// makes EditSaleAsync do nothing.
    /// </summary>
    private readonly Func<CounterSaleResultDto, decimal?> _askLiters;

    public ObservableCollection<FuelProductPriceDto> Products { get; } = [];
    public ObservableCollection<CounterSaleResultDto> RecentSales { get; } = [];
    /// <summary>
    /// Picked through PickAmount, which writes the value into AmountText and so clears LitersText.
    /// </summary>
    public decimal[] AmountPresets { get; } = [500, 1000, 2000, 5000];
    /// <summary>
    /// SellAsync compares against the literal "Cash", so the mode strings must match it exactly.
    /// </summary>
    public string[] PaymentModes { get; } = ["Cash", "Card", "Wallet", "Bank"];
    /// <summary>
    /// Holds the bank account chosen for the current payment mode; IdFor gives the id sent with
    /// sales and corrections.
    /// </summary>
    public BankAccountChoice BankChoice { get; } = new();

    [ObservableProperty]
    private FuelProductPriceDto? selectedProduct;

    [ObservableProperty]
    private string amountText = string.Empty;

    [ObservableProperty]
    private string litersText = string.Empty;

    [ObservableProperty]
    private string selectedPaymentMode = "Cash";

    [ObservableProperty]
    private bool printReceipt = true;

    /// <summary>
    /// Null when the terminal has no open shift; selling is then refused and RecentSales stays
    /// empty.
    /// </summary>
    [ObservableProperty]
    private int? shiftSessionId;

    [ObservableProperty]
    private bool noOpenShift;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Optional sale time; blank means none is sent, otherwise it must parse or the sale is
    /// refused.
    /// </summary>
    [ObservableProperty]
    private string soldAtText = string.Empty;

    /// <summary>Cheque no / reference for Card and Bank sales.</summary>
    [ObservableProperty]
    private string paymentReference = string.Empty;

    /// <summary>Phone looked up to earn points on this sale (optional).</summary>
    [ObservableProperty]
    private string loyaltyPhone = string.Empty;

    /// <summary>Points the customer wants to redeem with this purchase (optional).</summary>
    [ObservableProperty]
    private string redeemPointsText = string.Empty;

    /// <summary>Result of the last loyalty lookup (balance for the typed phone).</summary>
    [ObservableProperty]
    private string? loyaltyInfo;

    public FastFuelSaleViewModel(
        IPumpOperationsApiClient api,
        IShiftApiClient shiftApi,
        IAccountingApiClient accountingApi,
        IReceiptPrinter printer,
        UserSessionService session,
        PermissionContext permissions,
        LocalizationService loc,
        Func<string, bool>? confirm = null,
        Func<CounterSaleResultDto, decimal?>? askLiters = null,
        IPumpRoutineApiClient? routine = null)
    {
        _routine = routine;
        // The default prompts are used only when the caller passes none.
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // The lambda reads _loc only when it is invoked, so the assignment of _loc below comes in
        // time. It offers the sale's current liters as the starting value and returns the first
        // item of the prompt result, or null on cancel.
        _askLiters = askLiters ?? ((CounterSaleResultDto sale) =>
        {
            var r = ValuePrompt.Ask(_loc["PumpEdit.Title"],
                string.Format(_loc["FastSale.EditQuestion"], sale.InvoiceNo, sale.ProductName, SelectedPaymentMode),
                sale.Liters, _loc["Common.Notes"], _loc["Common.Save"], _loc["Common.Cancel"],
                _loc.IsRightToLeft);
            return r?.Item1;
        });
        _api = api;
        _shiftApi = shiftApi;
        _accountingApi = accountingApi;
        _printer = printer;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        // Fire-and-forget load; RefreshAsync catches its own errors into StatusMessage.
        _ = RefreshAsync();
    }

    public string PreviewText
    {
        get
        {
            // Liters take precedence over amount; with a price of 250, an amount of 1000 previews
            // 4 liters for 1000.
            if (SelectedProduct is null || SelectedProduct.PricePerLiter <= 0) return string.Empty;
            if (decimal.TryParse(LitersText, out var liters) && liters > 0)
                return $"{liters:N3} L = {liters * SelectedProduct.PricePerLiter:N2}";
            if (decimal.TryParse(AmountText, out var amount) && amount > 0)
                return $"{amount / SelectedProduct.PricePerLiter:N3} L = {amount:N2}";
            return string.Empty;
        }
    }

    private readonly IPumpRoutineApiClient? _routine;

    [RelayCommand]
    private async Task DeleteSaleAsync(CounterSaleResultDto? sale)
    {
        if (sale is null) return;
        // Delete permission on either fuel prices or the fuel station dashboard is enough.
        if (!_permissions.CanDelete(RetailPOS.Domain.Enums.PermissionModule.FuelPrices)
            && !_permissions.CanDelete(RetailPOS.Domain.Enums.PermissionModule.FuelStationDashboard))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Nothing is sent unless the cashier confirms the invoice, quantity, product and amount
        // shown.
        if (!_confirm(string.Format(_loc["Pump.ConfirmDeleteSale"], sale.InvoiceNo,
                sale.Liters.ToString("N2"), sale.ProductName, sale.Amount.ToString("N2"))))
            return;
        try
        {
            // A missing user id is sent as 0; the row leaves the list only after the server call
            // succeeds.
            await _api.DeleteCounterSaleAsync(sale.Id, _session.UserId ?? 0, "Fast fuel sale taken back");
            RecentSales.Remove(sale);
            StatusMessage = string.Format(_loc["Pump.SaleTakenBack"], sale.InvoiceNo);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task EditSaleAsync(CounterSaleResultDto? sale)
    {
        if (sale is null) return;
        // Edit permission on either of the two modules is enough, as with delete.
        if (!_permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.FuelPrices)
            && !_permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.FuelStationDashboard))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // The quantity is retyped; the payment mode is the one currently selected.
        var liters = _askLiters(sale);
        // Cancel returns null, and zero or negative liters are ignored the same way.
        if (liters is null or <= 0) return;
        try
        {
            var updated = await _api.UpdateCounterSaleAsync(new UpdateCounterSaleDto(
                sale.Id, liters.Value, SelectedPaymentMode, _session.UserId ?? 0,
                // The eligible bank account — cleared for non-bank fixes.
                BankChoice.IdFor(SelectedPaymentMode)));
            // The returned row replaces the old one in place; if the old row is not found, the
            // list is left as is.
            var index = RecentSales.IndexOf(sale);
            if (index >= 0) RecentSales[index] = updated;
            StatusMessage = string.Format(_loc["FastSale.Corrected"],
                updated.InvoiceNo, updated.Liters.ToString("N3"), updated.Amount.ToString("N2"));
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
    }

    /// <summary>If this fuel is part of a store combo, asks the cashier whether
    /// to hand over the item it bundles with.</summary>
    private async Task OfferComboAsync(CounterSaleResultDto sale)
    {
        // Without a routine client no combo is offered.
        if (_routine is null) return;
        try
        {
            // The combo is looked up by the liters actually sold, not by the amount typed.
            var combo = await _routine.GetComboForLitersAsync(sale.Liters);
            if (combo is null) return;

            var msg = string.Format(_loc["Shop.ComboOffer"],
                sale.Liters.ToString("N1"), combo.Qty.ToString("0.##"), combo.ProductName);
            // The item is given only after the cashier agrees, and it is linked to the sale's
            // invoice number.
            if (_confirm(msg))
                await _routine.GiveComboItemAsync(combo.ProductId, combo.Qty, sale.InvoiceNo);
        }
        catch { /* best-effort */ }
    }

    [RelayCommand]
    private async Task FindLoyaltyAsync()
    {
        if (string.IsNullOrWhiteSpace(LoyaltyPhone))
        {
            LoyaltyInfo = null;
            return;
        }
        try
        {
            var info = await _api.FindLoyaltyCustomerAsync(LoyaltyPhone);
            // A null result means the phone has no loyalty record yet; SellAsync still sends the
            // phone with the sale.
            LoyaltyInfo = info is null
                ? _loc["FastSale.NewLoyalty"]
                : string.Format(_loc["FastSale.LoyaltyFound"], info.Name,
                    info.Points, info.PointsValue.ToString("N2"));
        }
        catch (Exception ex)
        {
            LoyaltyInfo = ex.Message;
        }
    }

    [RelayCommand]
    private void SelectProduct(FuelProductPriceDto product) => SelectedProduct = product;

    [RelayCommand]
    private void PickAmount(decimal amount) => AmountText = amount.ToString("0");

    [RelayCommand]
    private void PickPayment(string mode) => SelectedPaymentMode = mode;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            // The shift is read first, so NoOpenShift is correct even if a later load fails.
            ShiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            NoOpenShift = ShiftSessionId is null;

            // The previous choice is kept by product id; otherwise the first product is chosen, or
            // none if the list is empty.
            var keep = SelectedProduct?.ProductId;
            Products.Clear();
            foreach (var p in await _api.GetFuelProductPricesAsync())
                Products.Add(p);
            SelectedProduct = Products.FirstOrDefault(p => p.ProductId == keep) ?? Products.FirstOrDefault();

            await BankChoice.LoadAsync(_accountingApi);
            // Reapplies the current mode so the bank choice matches it after the accounts reload.
            BankChoice.SetMode(SelectedPaymentMode);

            // Sales are listed only while a shift is open.
            RecentSales.Clear();
            if (ShiftSessionId is int sid)
                foreach (var s in await _api.GetCounterSalesAsync(sid))
                    RecentSales.Add(s);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SellAsync()
    {
        // Selling needs add permission on fuel prices alone, whereas edit and delete accept either
        // module.
        if (!_permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.FuelPrices))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        if (ShiftSessionId is not int sid)
        {
            StatusMessage = _loc["CashDrops.NoShift"];
            return;
        }
        if (SelectedProduct is null)
        {
            StatusMessage = _loc["FastSale.PickFuel"];
            return;
        }

        // Text that does not parse or is not positive counts as not given. The change handlers
        // normally leave at most one of the two fields filled.
        decimal? liters = decimal.TryParse(LitersText, out var l) && l > 0 ? l : null;
        decimal? amount = decimal.TryParse(AmountText, out var a) && a > 0 ? a : null;
        if (liters is null && amount is null)
        {
            StatusMessage = _loc["FastSale.EnterAmount"];
            return;
        }

        // Checks run in order: permission, shift, product, quantity, then time, and the first
        // failure sets the message and stops.
        DateTime? soldAt = null;
        if (!string.IsNullOrWhiteSpace(SoldAtText))
        {
            if (!TankDryOutCountViewModel.TryParseTime(SoldAtText, out var parsed))
            {
                StatusMessage = _loc["Common.BadDateTime"];
                return;
            }
            soldAt = parsed;
        }

        IsBusy = true;
        try
        {
            // Points that do not parse or are not positive redeem nothing.
            var redeem = int.TryParse(RedeemPointsText, out var rp) && rp > 0 ? rp : 0;
            var sale = await _api.RecordCounterSaleAsync(new CreateCounterSaleDto(
                sid, SelectedProduct.ProductId, liters, amount, SelectedPaymentMode,
                _session.UserId ?? 0, BankChoice.IdFor(SelectedPaymentMode),
                string.IsNullOrWhiteSpace(LoyaltyPhone) ? null : LoyaltyPhone, redeem, soldAt,
                // A cheque no / transfer ref is only sent for non-cash sales.
                SelectedPaymentMode == "Cash" || string.IsNullOrWhiteSpace(PaymentReference) ? null : PaymentReference));
            // Entry fields are cleared only after a recorded sale, so a failed call leaves them
            // filled for a retry.
            PaymentReference = string.Empty;
            // Newest sale first.
            RecentSales.Insert(0, sale);
            // Runs before the status message is set; its own failures are swallowed, so they
            // cannot hide the recorded sale.
            await OfferComboAsync(sale);
            // Points figures are added only when the sale comes back with a customer.
            StatusMessage = string.Format(_loc["FastSale.Sold"], sale.InvoiceNo, sale.Liters.ToString("N3"),
                sale.Amount.ToString("N2"))
                + (sale.CustomerName is null ? "" : " " + string.Format(_loc["FastSale.PointsResult"],
                    sale.PointsEarned, sale.PointsRedeemed, sale.PointsBalance));
            AmountText = LitersText = string.Empty;
            LoyaltyPhone = RedeemPointsText = string.Empty;
            LoyaltyInfo = null;

            if (PrintReceipt)
            {
                try
                {
                    // Cash sales print the amount tendered when it exceeds the
                    // invoice, with the change.
                    var paid = SelectedPaymentMode == "Cash" && amount is > 0 and var hand
                        && hand > sale.Amount ? hand : sale.Amount;
                    // The amount used here is the local parsed before the fields were cleared. For
                    // Cash with 1000 typed and a 990 invoice, paid is 1000 and change 10; when
                    // liters were entered or another mode is used, paid equals the invoice and
                    // change is 0.
                    await _printer.PrintReceiptAsync(new ReceiptData(
                        sale.InvoiceNo,
                        sale.SoldAt,
                        sale.CustomerName ?? _loc["FastSale.WalkIn"],
                        [new ReceiptLine(sale.ProductName, sale.Liters, sale.UnitPrice, sale.Amount)],
                        sale.Amount,
                        0m,
                        0m,
                        sale.Amount,
                        paid,
                        paid - sale.Amount,
                        sale.PaymentMode,
                        sale.SalesInvoiceId));
                }
                catch
                {
                    // Printing is best-effort; the sale itself is already recorded.
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // Reset on every path, including validation of the server reply failing.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The preview depends on the product price, so it is raised again here.
    /// </summary>
    partial void OnSelectedProductChanged(FuelProductPriceDto? value) => OnPropertyChanged(nameof(PreviewText));

    /// <summary>
    /// Typing an amount clears liters. Clearing liters to empty does not cascade back, because the
    /// other handler ignores empty values.
    /// </summary>
    partial void OnAmountTextChanged(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            LitersText = string.Empty;
        }
        OnPropertyChanged(nameof(PreviewText));
    }

    /// <summary>
    /// Mirror of the amount handler: entering liters clears the amount.
    /// </summary>
    partial void OnLitersTextChanged(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            AmountText = string.Empty;
        }
        OnPropertyChanged(nameof(PreviewText));
    }

    /// <summary>
    /// Keeps the bank choice in step so IdFor reflects the mode now selected.
    /// </summary>
    partial void OnSelectedPaymentModeChanged(string value) => BankChoice.SetMode(value);
}
