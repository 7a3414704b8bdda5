/*
 * Backs the catering billing screen, where staff take part payments, add extra charges, make or
 * void an event's final bill, pay refunds, and show or send bills and receipts. The constructor
 * starts loading the event list. Picking an event, or setting OpenEventId, calls OpenAsync, which
 * pulls the event, its account and its profit and fills the charge and payment lists. Each
 * changing command goes through RunAsync, which calls the API and then reloads the open event, so
 * the totals and the Can* flags always come from the server's latest state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Catering;

/// <summary>Future event bills, part payments and refunds.</summary>
public partial class CateringBillingViewModel : ObservableObject
{
    private readonly ICateringApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    /// <summary>
    /// The shift, accounting and print clients are optional; when one is null, the feature that
    /// needs it is skipped instead of failing.
    /// </summary>
    private readonly IShiftApiClient? _shifts;
    private readonly IAccountingApiClient? _accounting;
    private readonly IA4InvoicePrintService? _print;

    /// <summary>Payment and refund mode lookups for catering.</summary>
    public IReadOnlyList<CateringChoice> PaymentModes { get; } = CateringUi.Choices(Modes, "Catering.PayMode.");
    /// <summary>Additional bill-charge type lookups for catering.</summary>
    public IReadOnlyList<CateringChoice> Kinds { get; } = CateringUi.Choices(ChargeKinds, "Catering.ChargeKind.");
    /// <summary>Bill and receipt print-language options.</summary>
    public IReadOnlyList<CateringChoice> PrintLanguages { get; } = CateringUi.PrintLanguages;
    /// <summary>Bank/wallet postings.</summary>
    public Shared.BankAccountChoice BankChoice { get; } = new();

    /// <summary>Creates the catering billing view model.</summary>
    public CateringBillingViewModel(ICateringApiClient api, PermissionContext permissions,
        UserSessionService session, IShiftApiClient? shifts = null,
        IAccountingApiClient? accounting = null,
        IA4InvoicePrintService? print = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _shifts = shifts;
        _accounting = accounting;
        _print = print;
        // PrintLanguage is set from the shared catering default, so the field's "en" initialiser
        // is only a starting value.
        PrintLanguage = CateringUi.DefaultPrintLanguage;
        // Runs without being awaited; any failure shows up in StatusMessage through the method's
        // own catch.
        _ = LoadEventsAsync();
    }

    public ObservableCollection<CateringEventListItemDto> Events { get; } = new();
    [ObservableProperty] private CateringEventListItemDto? selectedEvent;
    [ObservableProperty] private string eventSearch = string.Empty;
    /// <summary>
    /// Changing the loaded event raises change notices for all the derived flags, so buttons bound
    /// to them enable and disable as events are opened or reloaded.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEvent),
        nameof(IsBilled), nameof(CanBill), nameof(CanVoidBill), nameof(CanEditCharges),
        nameof(CanRefund), nameof(CanReceive))]
    private CateringEventDto? current;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRefund), nameof(CanReceive))]
    private CateringAccountDto? account;
    [ObservableProperty] private CateringProfitDto? profit;
    public ObservableCollection<CateringChargeDto> Charges { get; } = new();
    public ObservableCollection<CateringPaymentDto> Payments { get; } = new();
    [ObservableProperty] private decimal receiveAmount;
    [ObservableProperty] private string receiveMode = "Cash";
    [ObservableProperty] private string? receiveNotes;
    [ObservableProperty] private bool printReceipt = true;
    [ObservableProperty] private string chargeKind = "Service";
    [ObservableProperty] private string chargeDescription = string.Empty;
    [ObservableProperty] private decimal chargeQuantity = 1;
    [ObservableProperty] private decimal chargeRate;
    [ObservableProperty] private CateringChargeDto? selectedCharge;
    [ObservableProperty] private CateringPaymentDto? selectedPayment;
    [ObservableProperty] private bool isRefundOpen;
    [ObservableProperty] private decimal refundAmount;
    [ObservableProperty] private string refundMode = "Cash";
    [ObservableProperty] private string refundReason = string.Empty;
    [ObservableProperty] private bool isVoidOpen;
    [ObservableProperty] private string voidReason = string.Empty;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string printLanguage = "en";
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Holds an event to open once the list loads; LoadEventsAsync consumes and clears it.
    /// </summary>
    private int? _openEventId;

    public bool HasEvent => Current is not null;
    public bool IsBilled => Current?.SalesInvoiceId.HasValue == true;
    /// <summary>The payment modes for receiving and refunding.</summary>
    public static readonly string[] Modes = { "Cash", "Card", "Bank", "Wallet", "Cheque" };
    /// <summary>
    /// The catering charge-kind keys for selector labels.
    /// </summary>
    public static readonly string[] ChargeKinds = { "Service", "Transport", "Decoration", "Hall", "Hire", "Breakage", "Other" };

    /// <summary>
    /// Taking money or changing charges needs either add or edit permission on catering billing;
    /// delete permission is needed only to void a bill.
    /// </summary>
    private bool Pay =>
        _permissions.CanAdd(PermissionModule.CateringBilling)
        || _permissions.CanEdit(PermissionModule.CateringBilling);

    /// <summary>
    /// A cancelled event still takes payments while money is owed. For example, a cancelled event
    /// with Due 50 allows receiving, and one with Due 0 does not.
    /// </summary>
    public bool CanReceive => Current is not null && Pay
        && (Current.Status != "Cancelled" || (Account?.Due ?? 0) > 0);
    /// <summary>
    /// Charges are frozen once a sales invoice exists or the event is cancelled or settled; voiding
    /// the bill unfreezes them.
    /// </summary>
    public bool CanEditCharges => Current is not null
        && Current.Status is not ("Cancelled" or "Settled")
        && !Current.SalesInvoiceId.HasValue && Pay;
    public bool CanBill => Current is not null && !Current.SalesInvoiceId.HasValue
        && Current.Status is "Confirmed" or "InPreparation" or "Completed"
        && Pay;
    public bool CanVoidBill => IsBilled
        && _permissions.CanDelete(PermissionModule.CateringBilling);
    /// <summary>
    /// Refunds are allowed only when the account reports a positive refundable amount, such as
    /// overpayment.
    /// </summary>
    public bool CanRefund => (Account?.CanRefund ?? 0) > 0 && Pay;
    public int? OpenEventId
    {
        get => _openEventId;
        set
        {
            _openEventId = value;
            // Setting a value opens that event straight away. Setting null only clears the stored
            // id, which is how LoadEventsAsync stops a second open.
            if (value.HasValue) _ = OpenAsync(value.Value);
        }
    }

    [RelayCommand] private async Task LoadEventsAsync()
    {
        try
        {
            // Bank and wallet accounts are loaded once, the first time the list loads with an
            // accounting client, and then matched to the current receive mode.
            if (_accounting is not null && BankChoice.Options.Count == 0)
            { await BankChoice.LoadAsync(_accounting); BankChoice.SetMode(ReceiveMode); }
            // The window runs from one year back to two years ahead of today, across all statuses,
            // narrowed by the search text.
            var rows = await _api.GetEventsAsync(DateTime.Today.AddYears(-1),
                DateTime.Today.AddYears(2), "All", EventSearch);
            // The event to reopen is taken before Events is cleared, so a refresh keeps the same
            // event on screen.
            var open = OpenEventId ?? Current?.Id;
            Events.Clear();
            // Cancelled events with nothing owed and nothing paid are dropped
            // from the billing list. Newest first.
            foreach (var e in rows
                .Where(e => e.Status != "Cancelled" || e.Due > 0 || e.Paid > 0)
                .OrderByDescending(e => e.EventDate))
                Events.Add(e);
            // OpenEventId is cleared before opening so that the later open is not repeated by the
            // setter.
            if (open is not null) { OpenEventId = null; await OpenAsync(open.Value); }
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Every edit to the search box reloads the list from the server.
    /// </summary>
    partial void OnEventSearchChanged(string value) => _ = LoadEventsAsync();
    partial void OnSelectedEventChanged(CateringEventListItemDto? value) { if (value is not null) _ = OpenAsync(value.Id); }
    partial void OnReceiveModeChanged(string value) => BankChoice.SetMode(value);

    /// <summary>Loads an event's account and charge detail.</summary>
    public async Task OpenAsync(int eventId)
    {
        try
        {
            // The three fetches run one after another. If any of them fails, the catch leaves the
            // lists as they were and reports the error.
            Current = await _api.GetEventAsync(eventId);
            Account = await _api.GetAccountAsync(eventId);
            Profit = await _api.GetProfitAsync(eventId);
            Charges.Clear();
            foreach (var c in Account.Charges) Charges.Add(c);
            Payments.Clear();
            foreach (var p in Account.Payments) Payments.Add(p);
            // The amount boxes are prefilled with the full balance and the full refundable sum.
            // For example, Due 250 puts 250 in the receive box.
            ReceiveAmount = Account.Due;
            RefundAmount = Account.CanRefund;
            // Reloading closes both the refund and void panels, so a panel closes only after its
            // action succeeds.
            IsRefundOpen = IsVoidOpen = false;
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Shared runner for changing commands. It does nothing with no event open, sets the busy flag
    /// for the duration, and shows the success text before reloading. If the reload fails, its own
    /// message replaces the success text.
    /// </summary>
    private async Task RunAsync(Func<Task> work, string done)
    {
        // This guard is what makes the Current! uses inside the work lambdas hold.
        if (Current is null) return;
        IsBusy = true;
        try
        {
            await work();
            StatusMessage = done;
            await OpenAsync(Current.Id);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand] private async Task ReceiveAsync()
    {
        if (!CanReceive) { StatusMessage = "You don't have permission to take payments."; return; }
        // Zero or negative amounts are refused before any call is made.
        if (ReceiveAmount <= 0) { StatusMessage = "Enter the amount received."; return; }
        // Stays null if the API call throws, so no receipt is shown for a failed payment.
        CateringPaymentDto? paid = null;
        await RunAsync(async () =>
        {
            paid = await _api.ReceivePaymentAsync(new ReceiveCateringPaymentDto(
                Current!.Id, ReceiveAmount, ReceiveMode, BankChoice.IdFor(ReceiveMode), ReceiveNotes,
                _session.TerminalId), _session.UserId ?? 0);
            // Notes are cleared only after the payment succeeds, so a failed attempt keeps what
            // was typed.
            ReceiveNotes = null;
        }, "Payment received.");
        if (paid is not null)
        {
            // The command already refreshed the account, so the receipt number
            // and the new outstanding are on screen as well as in the status.
            StatusMessage = "Payment received - receipt " + paid.ReceiptNo + ".";
            if (PrintReceipt) await ShowReceiptAsync(paid.Id, paid.ReceiptNo);
        }
    }

    [RelayCommand] private async Task AddChargeAsync()
    {
        if (!CanEditCharges) { StatusMessage = "Charges can only be changed before the final bill."; return; }
        await RunAsync(async () =>
        {
            // A new charge is sent with id 0 together with the open event's id, kind, description,
            // quantity and rate.
            await _api.SaveChargeAsync(new SaveCateringChargeDto(0, Current!.Id, ChargeKind,
                ChargeDescription, ChargeQuantity, ChargeRate));
            // The entry fields reset to quantity 1 and rate 0 only after the save succeeds.
            ChargeDescription = string.Empty; ChargeQuantity = 1; ChargeRate = 0;
        }, "Charge added.");
    }

    [RelayCommand] private async Task RemoveChargeAsync()
    {
        if (SelectedCharge is null || !CanEditCharges) return;
        // The id is taken before the call, because the reload rebuilds Charges and can change the
        // selection.
        var id = SelectedCharge.Id;
        await RunAsync(() => _api.DeleteChargeAsync(id), "Charge removed.");
    }

    #region Final bill

    [RelayCommand] private async Task MakeBillAsync()
    {
        if (!CanBill) { StatusMessage = "Confirm the event before making its final bill."; return; }
        // The live till session, for the sale's shift link; falls back to the
        // terminal's open shift.
        int? shift = _session.OpenShiftSessionId;
        // If the shift lookup throws, the error is swallowed and the bill is made without a shift
        // link.
        try { shift ??= _shifts is null ? null : await _shifts.GetOpenShiftIdForTerminalAsync(_session.TerminalId); }
        catch { }
        await RunAsync(() => _api.CreateFinalBillAsync(Current!.Id, _session.UserId ?? 0, shift),
            "Final bill made.");
        // RunAsync refreshes the event and reports failures; here just say
        // what happened, naming the invoice number on success.
        var invoiceNo = Current?.InvoiceNo;
        // The message is replaced only when the reloaded event carries an invoice number. After a
        // failure, the error text from RunAsync stays.
        if (invoiceNo is not null) StatusMessage = "Final bill made - " + invoiceNo + ".";
    }

    /// <summary>
    /// Opening the void panel always starts with an empty reason.
    /// </summary>
    [RelayCommand] private void AskVoid() { VoidReason = string.Empty; IsVoidOpen = true; }

    [RelayCommand] private void CloseVoid() => IsVoidOpen = false;

    [RelayCommand] private Task ConfirmVoidAsync()
    {
        // Voiding frees the event for a fresh bill.
        return RunAsync(() => _api.VoidFinalBillAsync(Current!.Id, VoidReason, _session.UserId ?? 0),
            "Bill voided - the event can be changed and billed again.");
    }

    #endregion

    [RelayCommand] private void AskRefund()
    {
        // Each time the refund panel opens, the amount resets to the full refundable sum and the
        // reason is cleared.
        RefundAmount = Account?.CanRefund ?? 0;
        RefundReason = string.Empty;
        IsRefundOpen = true;
    }

    [RelayCommand] private void CloseRefund() => IsRefundOpen = false;

    [RelayCommand] private async Task ConfirmRefundAsync()
    {
        CateringPaymentDto? refund = null;
        // The refund uses its own mode's bank or wallet account, separate from the receive mode.
        await RunAsync(async () => refund = await _api.RefundAsync(Current!.Id, RefundAmount, RefundMode,
            BankChoice.IdFor(RefundMode), RefundReason,
            _session.UserId ?? 0, _session.TerminalId), "Refund paid.");
        // The refund prints on the same receipt as a payment.
        if (refund is not null && PrintReceipt)
            await ShowReceiptAsync(refund.Id, refund.ReceiptNo);
    }

    /// <summary>Shows the bill, in the chosen print language.</summary>
    [RelayCommand]
    private async Task PrintBillAsync()
    {
        if (Current is null) return;
        try
        {
            // The shop details and a word table for the chosen language go with the request, and
            // the server returns a file that is then shown with the event number in its title.
            var file = await _api.RenderBillAsync(Current.Id,
                await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf(file, CateringUi.L("UI.CatBill", "Event bill") + " " + Current.EventNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the bill: " + ex.Message; }
    }

    /// <summary>Sends the bill through the configured WhatsApp.</summary>
    [RelayCommand]
    private async Task WhatsAppBillAsync()
    {
        if (Current is null) return;
        // The event's contact phone is used first, and the customer's phone only when there is
        // none.
        var phone = Current.ContactPhone ?? Current.CustomerPhone;
        if (string.IsNullOrWhiteSpace(phone))
        { StatusMessage = "This client has no phone number."; return; }
        try
        {
            var error = await _api.SendBillAsync(Current.Id, phone,
                await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            // A null result from the send call counts as success; any other text is shown as the
            // reason it was not sent.
            StatusMessage = error is null ? "Bill sent." : "Not sent: " + error;
        }
        catch (Exception ex) { StatusMessage = "Not sent: " + ex.Message; }
    }

    /// <summary>The bill's tax invoice - how the client's VAT is claimed.</summary>
    [RelayCommand]
    private async Task ShowTaxInvoiceAsync()
    {
        var id = Current?.SalesInvoiceId;
        // Does nothing until the event has a sales invoice or when no print service was given.
        if (id is null || _print is null) return;
        try { await _print.ShowSalesInvoiceAsync(id.Value); }
        catch (Exception ex) { StatusMessage = "Could not show the invoice: " + ex.Message; }
    }

    /// <summary>Reprints the selected payment's receipt.</summary>
    [RelayCommand]
    private Task PrintSelectedReceiptAsync() =>
        SelectedPayment is null ? Task.CompletedTask
            : ShowReceiptAsync(SelectedPayment.Id, SelectedPayment.ReceiptNo);

    /// <summary>
    /// Used after payments, after refunds and for reprints. Failures only set StatusMessage, so a
    /// receipt error never undoes the payment already recorded.
    /// </summary>
    private async Task ShowReceiptAsync(int paymentId, string receiptNo)
    {
        try
        {
            var file = await _api.RenderReceiptAsync(paymentId,
                await CateringUi.ShopAsync(_print), PrintLanguage, CateringUi.Words(PrintLanguage));
            await CateringUi.ShowPdf(file, CateringUi.L("UI.CatReceipt", "Receipt") + " " + receiptNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the receipt: " + ex.Message; }
    }
}
