/*
 * A WPF view-model for the fuel delivery screen, where the operator records litres unloaded from
 * an active trip to a petrol station and collects payment for them. LoadAsync fills the trips,
 * stations, drafts and recent deliveries lists. Picking a trip loads its product balances, and
 * picking a product or station loads that account's credit context. Every edit to quantity, rate,
 * discount or payment re-raises the derived figures: available litres, amount, outstanding and
 * balance after. Saving creates a delivery, or creates and confirms it. Cancelling or reversing
 * goes through a reason prompt that holds the pending call until it is submitted.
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

namespace RetailPOS.Client.Wpf.ViewModels.FuelDistribution;

public partial class FuelDeliveryViewModel : ObservableObject
{
    private readonly IFuelDistributionApiClient _api;
    private readonly IShiftApiClient _shiftApi;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    /// <summary>
    /// Optional: when no print service is given, both print commands return without doing anything.
    /// </summary>
    private readonly IA4InvoicePrintService? _print;
    /// <summary>
    /// Optional: when absent, LoadAsync skips loading bank accounts into BankChoice.
    /// </summary>
    private readonly IAccountingApiClient? _accountingApi;

    public FuelDeliveryViewModel(IFuelDistributionApiClient api, IShiftApiClient shiftApi,
        PermissionContext permissions, UserSessionService session,
        IA4InvoicePrintService? print = null, IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _api = api;
        _shiftApi = shiftApi;
        _permissions = permissions;
        _session = session;
        _print = print;
        // Fire-and-forget is workable here because LoadAsync catches its own exceptions and
        // reports them through StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>The selected account for a bank-channel mode.</summary>
    public BankAccountChoice BankChoice { get; } = new();
    public ObservableCollection<FuelTripListItemDto> Trips { get; } = new();
    public ObservableCollection<FuelTripProductBalanceDto> TripProducts { get; } = new();
    public ObservableCollection<FuelPartyOptionDto> Stations { get; } = new();
    public ObservableCollection<FuelDeliveryDto> Drafts { get; } = new();
    public ObservableCollection<FuelDeliveryDto> Recent { get; } = new();
    /// <summary>
    /// These strings are what PaymentMode holds and what BankChoice.SetMode and BankChoice.IdFor
    /// receive.
    /// </summary>
    public IReadOnlyList<string> PaymentModes { get; } = new[] { "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr" };

    [ObservableProperty] private string _paymentMode = "Cash";
    [ObservableProperty] private FuelTripListItemDto? _trip;
    [ObservableProperty] private FuelTripProductBalanceDto? _product;
    [ObservableProperty] private FuelPartyOptionDto? _station;
    [ObservableProperty] private decimal _quantityLiters;

    /// <summary>The station meter's own reading. The litres valued for the sale stay as typed;
    /// this only records what the meter showed.</summary>
    [ObservableProperty] private decimal? _meterQuantityLiters;
    [ObservableProperty] private decimal _rate;
    [ObservableProperty] private decimal _discountAmount;
    [ObservableProperty] private decimal _amountReceived;
    [ObservableProperty] private string? _paymentReference;
    [ObservableProperty] private string? _customerPoNo;
    [ObservableProperty] private string? _receivedByName;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int? _openShiftId;

    /// <summary>Credit limit and balance, loaded whenever the station (or product) changes — so the
    /// screen can show the balance this delivery would push the account to, and warn at the limit.</summary>
    [ObservableProperty] private FuelStationContextDto? _stationContext;

    /// <summary>True while the "reason" prompt overlay is visible - cancelling a draft or reversing a
    /// confirmed delivery both need a reason word.</summary>
    [ObservableProperty] private bool _isReasonPromptOpen;
    [ObservableProperty] private string _reasonInput = string.Empty;
    [ObservableProperty] private string _reasonTitle = string.Empty;
    /// <summary>
    /// Set by AskReason and run by SubmitReasonAsync with the trimmed reason; only one action is
    /// pending at a time.
    /// </summary>
    private Func<string, Task>? _pendingReasonAction;

    // The ex-tax retail price and VAT decide whether "Amount" adds the tax on top (typical) or just
    // works it out of the entered price, so the VM needs both pieces.
    private decimal _taxPct;
    /// <summary>
    /// When true, Amount takes Rate as tax-inclusive and adds nothing on top.
    /// </summary>
    private bool _pricesIncludeVat;

    // One key per screen session, so a double submit lands on the API's idempotency cache.
    private string _requestKey = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Without a loaded context the balance counts as 0. For example, a balance of 5000 plus 1200
    /// outstanding gives 6200.
    /// </summary>
    public decimal BalanceAfter => (StationContext?.Balance ?? 0) + Outstanding;
    /// <summary>
    /// A limit of 0 or less means no limit is checked. For example, with a limit of 6000, a
    /// BalanceAfter of 6200 is over.
    /// </summary>
    public bool OverCreditLimit => StationContext is { CreditLimit: > 0 } sc && BalanceAfter > sc.CreditLimit;

    private async Task LoadStationContextAsync()
    {
        // Clearing the context still raises the figures, so BalanceAfter and OverCreditLimit fall
        // back to the no-context values.
        if (Station is null || Product is null) { StationContext = null; RaiseFigures(); return; }
        try
        {
            // Setting Rate below fires OnRateChanged, so the amount figures refresh from the
            // prefilled rate.
            StationContext = await _api.GetStationContextAsync(Station.Id, Product.ProductId);
            // Prefill the last agreed rate.
            if (StationContext.LastRate is { } last) Rate = last;
        }
        catch (Exception ex) { StatusMessage = $"Could not load: {ex.Message}"; }
        // Runs after a failed load too, so the figures never lag behind the context.
        RaiseFigures();
    }

    [RelayCommand]
    private void UseAllAvailable()
    {
        if (Product is null) return;
        // The meter reading is cleared first; otherwise a larger meter value would still drive
        // AvailableAfter.
        MeterQuantityLiters = null;
        // Math.Max keeps the quantity at 0 when the trip shows a negative balance.
        QuantityLiters = Math.Max(0, Product.AvailableLiters);
    }

    [RelayCommand]
    private async Task PrintInvoiceAsync(FuelDeliveryDto? delivery)
    {
        // Drafts carry no SalesInvoiceId, so only confirmed deliveries can be printed.
        if (delivery?.SalesInvoiceId is not { } invoiceId || _print is null) return;
        try { await _print.ShowSalesInvoiceAsync(invoiceId); }
        catch (Exception ex) { StatusMessage = $"Could not print: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task PrintDeliveryNoteAsync(FuelDeliveryDto? delivery)
    {
        if (delivery?.SalesInvoiceId is not { } invoiceId || _print is null) return;
        try { await _print.ShowDeliveryNoteAsync(invoiceId); }
        catch (Exception ex) { StatusMessage = $"Could not print: {ex.Message}"; }
    }

    private List<FuelProductOptionDto> _productOptions = new();

    /// <summary>How many litres the trip still holds of the product being unloaded - the ceiling a new
    /// delivery is checked against, and the number the operator sees before saving.</summary>
    public decimal AvailableBefore => Product?.AvailableLiters ?? 0;
    /// <summary>
    /// The larger of the typed and metered litres is deducted. For example, 10000 available with
    /// 4000 typed and a 4050 meter reading leaves 5950.
    /// </summary>
    public decimal AvailableAfter => AvailableBefore - Math.Max(QuantityLiters, MeterQuantityLiters ?? 0);
    public bool ExceedsAvailable => Product is not null && AvailableAfter < 0;

    /// <summary>What the customer will be charged for the litres now.</summary>
    public decimal Amount => Math.Max(0, Math.Round(
        QuantityLiters * Rate * (_pricesIncludeVat ? 1m : 1 + _taxPct / 100), 2) - DiscountAmount);

    /// <summary>What remains on the customer's account once the sale above is taken - never negative;
    /// 0 means fully paid.</summary>
    public decimal Outstanding => Math.Max(0, Amount - AmountReceived);

    /// <summary>
    /// Async void handler; LoadTripProductsAsync catches its own API errors.
    /// </summary>
    async partial void OnTripChanged(FuelTripListItemDto? value) => await LoadTripProductsAsync();

    /// <summary>
    /// Runs ApplyProductOption first, which may seed Rate with the sale price. The station context
    /// load then overwrites Rate whenever the account has a last agreed rate.
    /// </summary>
    async partial void OnProductChanged(FuelTripProductBalanceDto? value)
    {
        ApplyProductOption();
        await LoadStationContextAsync();
    }

    async partial void OnStationChanged(FuelPartyOptionDto? value) => await LoadStationContextAsync();

    partial void OnQuantityLitersChanged(decimal value) => RaiseFigures();
    partial void OnMeterQuantityLitersChanged(decimal? value) => RaiseFigures();
    partial void OnRateChanged(decimal value) => RaiseFigures();
    partial void OnDiscountAmountChanged(decimal value) => RaiseFigures();
    partial void OnAmountReceivedChanged(decimal value) => RaiseFigures();
    /// <summary>
    /// Keeps the bank account choice in step with the payment mode; SaveAsync asks BankChoice for
    /// the id of the current mode.
    /// </summary>
    partial void OnPaymentModeChanged(string value) => BankChoice.SetMode(value);

    /// <summary>
    /// The derived figures have no backing fields, so each input change must raise all of them for
    /// the bindings to re-read.
    /// </summary>
    private void RaiseFigures()
    {
        OnPropertyChanged(nameof(AvailableBefore));
        OnPropertyChanged(nameof(AvailableAfter));
        OnPropertyChanged(nameof(ExceedsAvailable));
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(Outstanding));
        OnPropertyChanged(nameof(BalanceAfter));
        OnPropertyChanged(nameof(OverCreditLimit));
    }

    /// <summary>Switches the tax details to the selected product's - and seeds the sale rate with its ex-tax
    /// retail price, but only while no rate has been typed (so this never overwrites a deliberate price).</summary>
    private void ApplyProductOption()
    {
        // Falls back to no tax, exclusive pricing when the options are not loaded or do not list
        // the product.
        var p = Product is null ? null : _productOptions.FirstOrDefault(x => x.Id == Product.ProductId);
        // For example, with 5% tax and exclusive pricing, 1000 L at 1.20 gives 1260.00; a discount
        // of 60 makes the Amount 1200, and 500 received leaves 700 Outstanding.
        _taxPct = p?.TaxPct ?? 0;
        _pricesIncludeVat = p?.PricesIncludeVat ?? false;
        // Only an empty rate is seeded, so switching products keeps a rate already entered.
        if (Rate == 0 && p is not null) Rate = p.SalePrice;
        RaiseFigures();
    }

    private async Task LoadTripProductsAsync()
    {
        // Remembers the product id so the same product is reselected from the reloaded balances.
        var keep = Product?.ProductId;
        TripProducts.Clear();
        // Clearing Product fires OnProductChanged, which resets the tax details and clears the
        // station context.
        if (Trip is null) { Product = null; return; }
        try
        {
            var detail = await _api.GetTripAsync(Trip.Id);
            foreach (var b in detail?.Balances ?? [])
                TripProducts.Add(b);
            // Falls back to the trip's first product, or null when the trip has none.
            Product = TripProducts.FirstOrDefault(p => p.ProductId == keep) ?? TripProducts.FirstOrDefault();
            // Fetched only when still empty, which lets this method work before LoadAsync has
            // filled the options.
            if (_productOptions.Count == 0)
                _productOptions = await _api.GetFuelProductsAsync();
            // Called explicitly because assigning an equal Product does not fire OnProductChanged,
            // and the options may have arrived after it fired.
            ApplyProductOption();
        }
        catch (Exception ex) { StatusMessage = $"Could not load the trip: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // A null result means no open shift on this terminal, and confirming is then refused.
            OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // Pull in the live banks so an added account appears here.
            if (_accountingApi is not null)
            {
                await BankChoice.LoadAsync(_accountingApi);
                BankChoice.SetMode(PaymentMode);
            }

            // Loaded before the trip is chosen, so the product handlers triggered by the trip
            // change find tax details.
            _productOptions = await _api.GetFuelProductsAsync();
            var keepTrip = Trip?.Id;
            var trips = await _api.GetActiveTripsAsync();
            Trips.Clear();
            foreach (var t in trips) Trips.Add(t);
            // Captured to tell whether the Trip assignment will fire OnTripChanged.
            var prevTrip = Trip;
            Trip = Trips.FirstOrDefault(t => t.Id == keepTrip) ?? Trips.FirstOrDefault();
            // A changed trip already reloads its products through OnTripChanged.
            if (Equals(Trip, prevTrip)) await LoadTripProductsAsync();

            var keepStation = Station?.Id;
            var stations = await _api.GetStationsAsync();
            Stations.Clear();
            foreach (var s in stations) Stations.Add(s);
            // Only the previously chosen station is restored; otherwise none is selected and the
            // operator must pick one.
            Station = Stations.FirstOrDefault(s => s.Id == keepStation);

            // Covers the last seven days up to today, with every other filter left null.
            var deliveries = await _api.GetDeliveriesAsync(new FuelReportFilterDto(
                DateTime.Today.AddDays(-7), DateTime.Today, null, null, null, null, null, null));
            Drafts.Clear();
            // Drafts are split out by status text. Everything else goes to Recent, capped at 100
            // in the order the API returns them.
            foreach (var d in deliveries.Where(d => d.Status == "Draft")) Drafts.Add(d);
            Recent.Clear();
            foreach (var d in deliveries.Where(d => d.Status != "Draft").Take(100)) Recent.Add(d);
        }
        catch (Exception ex) { StatusMessage = $"Could not load deliveries: {ex.Message}"; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task SaveDraftAsync() => SaveAsync(false);

    [RelayCommand]
    private Task SaveAndConfirmAsync() => SaveAsync(true);

    private async Task SaveAsync(bool confirm)
    {
        // The checks run in order (add right, approve right when confirming, open shift, then
        // selections) and stop at the first failure without touching IsBusy.
        if (!_permissions.CanAdd(PermissionModule.FuelDelivery))
        { StatusMessage = "You don't have permission to record deliveries."; return; }
        if (confirm && !_permissions.CanApprove(PermissionModule.FuelDelivery))
        { StatusMessage = "You don't have permission to confirm deliveries - save it as a draft for a supervisor to confirm."; return; }
        if (confirm && OpenShiftId is null)
        { StatusMessage = "No shift is open on this PC. Open a shift before confirming - confirming creates a real sale."; return; }
        if (Trip is null || Product is null || Station is null)
        { StatusMessage = "Choose the trip, the product and the petrol station."; return; }
        IsBusy = true;
        try
        {
            var draft = await _api.CreateDeliveryAsync(new CreateFuelDeliveryDto(
                _requestKey, Trip.Id, Product.ProductId, Station.Id, QuantityLiters, Rate,
                MeterQuantityLiters, DiscountAmount, PaymentMode, AmountReceived, PaymentReference,
                CustomerPoNo, ReceivedByName, Notes, null, BankChoice.IdFor(PaymentMode)));
            // The key is replaced only after a successful create, so a create that throws leaves
            // the same key for the retry.
            _requestKey = Guid.NewGuid().ToString("N");
            if (confirm)
                draft = await _api.ConfirmDeliveryAsync(draft.Id, OpenShiftId!.Value, _session.UserId ?? 0);

            StatusMessage = confirm
                ? $"Delivery {draft.DeliveryNo} confirmed - sales invoice {draft.SalesInvoiceNo}."
                : $"Delivery {draft.DeliveryNo} saved as a draft - its litres are held until it is confirmed or cancelled.";
            // Only the per-delivery inputs are reset; trip, product, station, rate and payment
            // mode stay for the next delivery.
            QuantityLiters = 0;
            MeterQuantityLiters = null;
            DiscountAmount = AmountReceived = 0;
            Notes = null;
            PaymentReference = CustomerPoNo = ReceivedByName = null;
            // LoadAsync sets IsBusy itself, and the finally below clears it again afterwards.
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; await LoadAsync(); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ConfirmDraftAsync(FuelDeliveryDto? draft)
    {
        if (draft is null) return;
        if (!_permissions.CanApprove(PermissionModule.FuelDelivery))
        { StatusMessage = "You don't have permission to confirm deliveries."; return; }
        if (OpenShiftId is null)
        { StatusMessage = "No shift is open on this PC. Open a shift before confirming - confirming creates a real sale."; return; }
        try
        {
            // A missing user id is sent as 0.
            var confirmed = await _api.ConfirmDeliveryAsync(draft.Id, OpenShiftId.Value, _session.UserId ?? 0);
            StatusMessage = $"Delivery {confirmed.DeliveryNo} confirmed - sales invoice {confirmed.SalesInvoiceNo}.";
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
        // Reloads after success or failure, so the draft and recent lists match the server.
        await LoadAsync();
    }

    [RelayCommand]
    private void CancelDraft(FuelDeliveryDto? draft)
    {
        if (draft is null) return;
        // The lambda runs only when the reason is submitted, capturing this draft; a failure is
        // reported by SubmitReasonAsync.
        AskReason($"Cancel draft {draft.DeliveryNo}", async reason =>
        {
            var cancelled = await _api.CancelDeliveryAsync(draft.Id, _session.UserId ?? 0, reason);
            StatusMessage = $"Delivery {cancelled.DeliveryNo} cancelled.";
        });
    }

    [RelayCommand]
    private void Reverse(FuelDeliveryDto? delivery)
    {
        if (delivery is null) return;
        AskReason($"Reverse delivery {delivery.DeliveryNo}", async reason =>
        {
            // Like cancelling, this waits on the reason prompt and uses the same delete
            // permission.
            var reversed = await _api.ReverseDeliveryAsync(delivery.Id, _session.UserId ?? 0, reason);
            StatusMessage = $"Delivery {reversed.DeliveryNo} reversed - its sale is voided and the litres are back on the trip.";
        });
    }

    private void AskReason(string title, Func<string, Task> action)
    {
        // The permission is checked before the prompt opens, so an unpermitted user never types a
        // reason.
        if (!_permissions.CanDelete(PermissionModule.FuelDelivery))
        { StatusMessage = "You don't have permission to cancel or reverse deliveries."; return; }
        ReasonTitle = title;
        ReasonInput = string.Empty;
        _pendingReasonAction = action;
        IsReasonPromptOpen = true;
    }

    [RelayCommand]
    private void CloseReasonPrompt() => IsReasonPromptOpen = false;

    [RelayCommand]
    private async Task SubmitReasonAsync()
    {
        // A blank reason keeps the prompt open and runs nothing.
        if (string.IsNullOrWhiteSpace(ReasonInput)) { StatusMessage = "Enter the reason."; return; }
        IsReasonPromptOpen = false;
        if (_pendingReasonAction is null) return;
        // Any error shows as its bare message.
        try { await _pendingReasonAction(ReasonInput.Trim()); }
        catch (Exception ex) { StatusMessage = ex.Message; }
        // Cleared whether the call succeeded or failed, then the lists reload to show the new
        // status.
        _pendingReasonAction = null;
        await LoadAsync();
    }
}
