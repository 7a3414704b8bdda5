/*
 * Runs the fuel counter-sale screen. The constructor starts RefreshAsync, which loads the
 * terminal's open shift, fuel prices, the bank and wallet accounts and the shift's recent sales.
 * The money and litre inputs cancel each other, and PreviewText converts whichever one is set at
 * the selected fuel's price. SellAsync checks the preconditions, posts a CreateCounterSaleDto,
 * puts the result at the top of RecentSales, clears the inputs and, if PrintReceipt is on, prints
 * a receipt. Failures from the API are shown through StatusMessage rather than thrown.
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

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation
{
    /// <summary>
    /// The filling-station cashier's single screen: pick the fuel, enter the amount in
    /// money or litres, charge, print. A direct sale against the open shift.
    /// </summary>
    public partial class FastFuelSaleViewModel : ObservableObject
    {
        private readonly IPumpOperationsApiClient _api;
        private readonly IShiftApiClient _shiftApi;
        private readonly RetailPOS.Client.Core.ApiClient.IAccountingApiClient _accountingApi;
        private readonly IReceiptPrinter _printer;
        private readonly UserSessionService _session;
        private readonly PermissionContext _permissions;
        private readonly LocalizationService _loc;

        public ObservableCollection<FuelProductPriceDto> Products { get; } = new ObservableCollection<FuelProductPriceDto>();
        public ObservableCollection<CounterSaleResultDto> RecentSales { get; } = new ObservableCollection<CounterSaleResultDto>();
        /// <summary>Quick money amounts for the fast path.</summary>
        public decimal[] AmountPresets { get; } = { 500m, 1000m, 2000m, 5000m };
        /// <summary>
        /// SellAsync compares the selected mode with the literal "Cash", and BankChoice resolves an
        /// account id from the same string, so renaming an entry changes both behaviours.
        /// </summary>
        public string[] PaymentModes { get; } = { "Cash", "Card", "Wallet", "Bank" };

        /// <summary>Bank / wallet account the tender mode posts to.</summary>
        public RetailPOS.Client.Wpf.ViewModels.Shared.BankAccountChoice BankChoice { get; } = new();

        [ObservableProperty] private FuelProductPriceDto? selectedProduct;
        [ObservableProperty] private int? shiftSessionId;
        [ObservableProperty] private bool noOpenShift;
        [ObservableProperty] private string? statusMessage;
        [ObservableProperty] private bool isBusy;
        /// <summary>
        /// AmountText and LitersText are kept mutually exclusive by their change handlers, so a
        /// sale normally carries only one of the two quantities.
        /// </summary>
        [ObservableProperty] private string amountText = string.Empty;
        [ObservableProperty]
        private string litersText = string.Empty;
        [ObservableProperty]
        private string selectedPaymentMode = "Cash";
        [ObservableProperty] private bool printReceipt = true;
        [ObservableProperty] private string loyaltyPhone = string.Empty;
        [ObservableProperty] private string redeemPointsText = string.Empty;

        public FastFuelSaleViewModel(IPumpOperationsApiClient api, IShiftApiClient shiftApi,
            RetailPOS.Client.Core.ApiClient.IAccountingApiClient accountingApi,
            IReceiptPrinter printer, UserSessionService session, PermissionContext permissions,
            LocalizationService loc)
        {
            _api = api;
            _shiftApi = shiftApi;
            _accountingApi = accountingApi;
            _printer = printer;
            _session = session;
            _permissions = permissions;
            _loc = loc;
            // The call is not awaited, so the constructor returns before any data arrives;
            // RefreshAsync catches its own exceptions into StatusMessage.
            _ = RefreshAsync();
        }

        /// <summary>Phone-number lookup for the optional loyalty leg.</summary>
        [ObservableProperty]
        private string? loyaltyInfo;

        [RelayCommand]
        private async Task FindLoyaltyAsync()
        {
            // A blank phone clears the previous lookup text instead of querying the API.
            if (string.IsNullOrWhiteSpace(LoyaltyPhone)) { LoyaltyInfo = null; return; }
            try
            {
                var found = await _api.FindLoyaltyCustomerAsync(LoyaltyPhone);
                // A null result shows the new-customer message; otherwise the name, the points and
                // the points value formatted to two decimals fill the localized template.
                LoyaltyInfo = found == null
                    ? _loc["FastSale.NewLoyalty"]
                    : string.Format(_loc["FastSale.LoyaltyFound"], found.Name, found.Points, found.PointsValue.ToString("N2"));
            }
            catch (Exception ex) { LoyaltyInfo = ex.Message; }
        }

        /// <summary>Liters ⇄ money, both directions — whichever field has a value
        /// previews the other at the selected fuel's rate.</summary>
        public string PreviewText
        {
            get
            {
                var p = SelectedProduct;
                // Without a product or a positive price there is nothing to preview, and the
                // positive-price check also prevents a division by zero below.
                if (p == null || p.PricePerLiter <= 0) return string.Empty;
                // Litres are checked first. At a price of 250 per litre, 4 litres previews as
                // 4.000 L = 1,000.00, and an amount of 1000 previews as 4.000 L in the same way.
                if (decimal.TryParse(LitersText, out var liters) && liters > 0)
                    return $"{liters:N3} L = {(liters * p.PricePerLiter):N2}";
                if (decimal.TryParse(AmountText, out var amount) && amount > 0)
                    return $"{amount / p.PricePerLiter:N3} L = {amount:N2}";
                return string.Empty;
            }
        }

        partial void OnSelectedProductChanged(FuelProductPriceDto? value) => OnPropertyChanged(nameof(PreviewText));

        partial void OnAmountTextChanged(string value)
        {
            // Clearing LitersText runs its handler with an empty value, which does not clear
            // AmountText back, so the two handlers do not loop.
            if (!string.IsNullOrEmpty(value)) LitersText = string.Empty;
            OnPropertyChanged(nameof(PreviewText));
        }

        partial void OnLitersTextChanged(string value)
        {
            if (!string.IsNullOrEmpty(value)) AmountText = string.Empty;
            OnPropertyChanged(nameof(PreviewText));
        }

        [RelayCommand]
        private void SelectProduct(FuelProductPriceDto? product) => SelectedProduct = product;

        /// <summary>
        /// The "0" format drops the decimals, so a preset of 500m becomes "500", and this in turn
        /// clears LitersText.
        /// </summary>
        [RelayCommand]
        private void PickAmount(decimal amount) => AmountText = amount.ToString("0");

        [RelayCommand]
        private void PickPayment(string mode) => SelectedPaymentMode = mode;

        /// <summary>
        /// Keeps the account list in BankChoice in step with the chosen tender mode.
        /// </summary>
        partial void OnSelectedPaymentModeChanged(string value) => BankChoice.SetMode(value);

        [RelayCommand]
        private async Task RefreshAsync()
        {
            try
            {
                ShiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
                NoOpenShift = ShiftSessionId == null;
                // Remembers the current product so the same fuel stays selected after the list is
                // reloaded.
                var keep = SelectedProduct?.ProductId;
                Products.Clear();
                foreach (var p in await _api.GetFuelProductPricesAsync()) Products.Add(p);
                // Falls back to the first product when the old one is gone, or to null when no
                // prices are returned.
                SelectedProduct = Products.FirstOrDefault(p => p.ProductId == keep) ?? Products.FirstOrDefault();
                await BankChoice.LoadAsync(_accountingApi);
                // The mode is applied again after LoadAsync so the newly loaded accounts are
                // filtered for the current tender.
                BankChoice.SetMode(SelectedPaymentMode);
                RecentSales.Clear();
                // Recent sales are listed only for an open shift; otherwise the list stays empty.
                if (ShiftSessionId is int sid)
                    foreach (var s in await _api.GetCounterSalesAsync(sid)) RecentSales.Add(s);
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
        }

        [RelayCommand]
        private async Task SellAsync()
        {
            // Checks are made in order (permission, open shift, fuel) and each stops at the first
            // failure with a localized message.
            if (!_permissions.CanAdd(PermissionModule.CashDrops)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
            if (ShiftSessionId is not int shiftId) { StatusMessage = _loc["CashDrops.NoShift"]; return; }
            if (SelectedProduct == null) { StatusMessage = _loc["FastSale.PickFuel"]; return; }

            // Text that cannot be parsed, or a value that is zero or negative, becomes null, so
            // the server receives only a valid quantity.
            decimal? liters = decimal.TryParse(LitersText, out var l) && l > 0 ? l : null;
            decimal? amount = decimal.TryParse(AmountText, out var a) && a > 0 ? a : null;
            if (liters == null && amount == null) { StatusMessage = _loc["FastSale.EnterAmount"]; return; }

            // IsBusy is reset in the finally block, so it clears even when the sale fails.
            IsBusy = true;
            try
            {
                // An empty or non-positive redeem entry sends 0 points.
                var redeem = int.TryParse(RedeemPointsText, out var rp) && rp > 0 ? rp : 0;
                var result = await _api.RecordCounterSaleAsync(new CreateCounterSaleDto(
                    shiftId, SelectedProduct.ProductId, liters, amount, SelectedPaymentMode,
                    _session.UserId ?? 0, BankChoice.IdFor(SelectedPaymentMode),
                    string.IsNullOrWhiteSpace(LoyaltyPhone) ? null : LoyaltyPhone, redeem));
                // Inserting at index 0 keeps the newest sale at the top.
                RecentSales.Insert(0, result);
                StatusMessage = string.Format(_loc["FastSale.Sold"], result.InvoiceNo,
                    result.Liters.ToString("N3"), result.Amount.ToString("N2"))
                    + (result.CustomerName == null ? "" : " " + string.Format(_loc["FastSale.PointsResult"],
                        result.PointsEarned, result.PointsRedeemed, result.PointsBalance));
                // Inputs are cleared only after a successful sale, so a failed attempt keeps what
                // the cashier typed.
                AmountText = LitersText = string.Empty;
                LoyaltyPhone = RedeemPointsText = string.Empty;
                LoyaltyInfo = null;

                if (PrintReceipt)
                {
                    // A printing error is swallowed, so a sale that has already been recorded is
                    // never reported as failed.
                    try
                    {
                        // Cash tendered exceeding the amount is the change the cashier owes.
                        var tendered = SelectedPaymentMode == "Cash" && amount is decimal t
                            ? Math.Max(t, result.Amount) : result.Amount;
                        // With cash and a typed amount of 1000 on a sale of 1000, tendered is 1000
                        // and the change is 0. If the typed amount is below the result, Math.Max
                        // lifts tendered to the result, so the change never goes negative.
                        await _printer.PrintReceiptAsync(new ReceiptData(result.InvoiceNo, result.SoldAt,
                            result.CustomerName ?? _loc["FastSale.WalkIn"],
                            new[] { new ReceiptLine(result.ProductName, result.Liters, result.UnitPrice, result.Amount, null, null) },
                            result.Amount, 0m, 0m, result.Amount, tendered, tendered - result.Amount,
                            result.PaymentMode, result.SalesInvoiceId));
                    }
                    catch { }
                }
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
            finally { IsBusy = false; }
        }
    }
}
