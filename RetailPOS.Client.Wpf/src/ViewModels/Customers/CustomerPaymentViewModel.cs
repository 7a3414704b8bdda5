using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using System.Threading;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Customers;

/// <summary>
/// CUSTOMER PAYMENT (RECEIVE) - records money received from a customer against their
/// account, reducing what they owe.
/// </summary>
public partial class CustomerPaymentViewModel : ObservableObject
{
    private readonly ICustomerApiClient _customerApi;
    private readonly PermissionContext _permissions;
    private readonly ISmsApiClient _smsApi;
    /// <summary>Where to print the receipt - the receipt printer by default.</summary>
    private readonly RetailPOS.Client.Core.Services.IReceiptPrinter? _receiptPrinter;
    // The last payment, kept so "SMS / Print receipt" can send exactly what was just recorded without
    // re-fetching.
    private CustomerListItemDto? _lastPaymentCustomer;
    private decimal _lastPaymentAmount;
    private DateTime _lastPaymentDate;
    private int _lastPaymentId;
    private string? _lastPaymentReference;
    private decimal _lastPaymentNewBalance;
    private string _lastPaymentMode = "Cash";

    private readonly IAccountingApiClient? _accountingApi;

    /// <summary>
    /// Which company bank account a Bank/Cheque/Card/UPI/Wallet receipt is banked into - the
    /// cashier picks the exact account (bank name, branch and number).
    /// </summary>
    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>Asks the user to confirm a deletion; returns true for Yes.</summary>
    public Func<string, bool> Confirm { get; set; } = text =>
        AppDialog.Show(text, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public CustomerPaymentViewModel(ICustomerApiClient customerApi, PermissionContext permissions, ISmsApiClient smsApi,
        IAccountingApiClient? accountingApi = null, RetailPOS.Client.Core.Services.IReceiptPrinter? receiptPrinter = null)
    {
        _accountingApi = accountingApi;
        _receiptPrinter = receiptPrinter;
        _customerApi = customerApi;
        _permissions = permissions;
        _smsApi = smsApi;
        PaymentDate = DateTime.Now;
        PaymentModeOptions = new ObservableCollection<string> { "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr" };
        SelectedPaymentMode = "Cash";
        // Runs under the same gate as every other data operation. Setting SelectedCustomer inside
        // InitializeAsync queues a detail load, which waits until this load releases the gate.
        InitialLoadTask = RunExclusiveAsync(InitializeAsync);
    }

    public Task InitialLoadTask { get; }

    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();
    public ObservableCollection<CustomerPaymentDto> PaymentHistory { get; } = new();

    [ObservableProperty] private CustomerListItemDto? selectedCustomer;

    /// <summary>When set, the section records edits to this receipt instead of new payments.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))]
    private CustomerPaymentDto? editingPayment;

    [ObservableProperty] private decimal amount;
    [ObservableProperty] private string? selectedPaymentMode;
    [ObservableProperty] private string? reference;
    [ObservableProperty] private string? slipNo;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private DateTime paymentDate;
    [ObservableProperty] private decimal currentBalance;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int shakeSignal;
    public ObservableCollection<string> PaymentModeOptions { get; }

    public bool IsEditing => EditingPayment != null;
    public bool IsNotEditing => EditingPayment == null;

    public bool CanSendSmsReceipt => _lastPaymentCustomer != null;

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        try
        {
            // Every active customer - those who owe come first.
            var customers = await _customerApi.SearchAsync();
            CustomerOptions.Clear();
            // Example: balances 500, 2000, 0 and -100 list as 2000, then 500, then 0 and -100 in
            // name order. Nothing owed counts as zero.
            foreach (var c in customers.Where(c => c.IsActive)
                                       .OrderByDescending(c => c.CurrentBalance > 0)   // those who owe, first
                                       .ThenByDescending(c => c.CurrentBalance > 0 ? c.CurrentBalance : 0)
                                       .ThenBy(c => c.Name))
                CustomerOptions.Add(c);
            // Always moves the selection back to the first customer, even after a save for someone
            // else.
            SelectedCustomer = CustomerOptions.FirstOrDefault();
            if (CustomerOptions.Count == 0) StatusMessage = "No active customers found.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load customers: {ex.Message} - press Refresh to try again.";
        }
    }

    private async Task LoadCustomerDetailAsync()
    {
        if (SelectedCustomer == null) return;
        try
        {
            var balance = await _customerApi.GetBalanceAsync(SelectedCustomer.Id);
            CurrentBalance = balance;   // positive = receivable (customer owes you)

            var history = await _customerApi.GetPaymentHistoryAsync(SelectedCustomer.Id);
            PaymentHistory.Clear();
            foreach (var h in history) PaymentHistory.Add(h);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this customer's details: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task RecordPaymentAsync() => RunExclusiveAsync(RecordPaymentCoreAsync);

    /// <summary>Puts a receipt into edit mode.</summary>
    [RelayCommand]
    private void EditPayment(CustomerPaymentDto? payment)
    {
        if (payment == null) return;
        // Set-offs are excluded from editing; only deletion applies to them.
        if (payment.PaymentMode == "SetOff")
        {
            StatusMessage = "A set-off cannot be edited - delete it and set off the right amount again.";
            return;
        }
        EditingPayment = payment;
        // Amounts are shown unsigned; a save with zero or less is rejected.
        Amount = Math.Abs(payment.Amount);
        // A mode not in the list falls back to Cash, so saving the edit stores Cash.
        SelectedPaymentMode = PaymentModeOptions.Contains(payment.PaymentMode) ? payment.PaymentMode : "Cash";
        // Load the receipt's own bank account so switching Pay Mode between Cash/Bank/Cheque can
        // honestly flip its Receive Into account, instead of the picker still holding whichever
        // account happened to be preselected when the picker loaded.
        BankChoice.Select(payment.MoneyAccountId);
        Reference = payment.Reference;
        SlipNo = payment.SlipNo;
        Notes = payment.Notes;
        PaymentDate = payment.PaymentDate;
        StatusMessage = $"Editing receipt {payment.ReceiptNo} - change it and press Save changes.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingPayment = null;
        Amount = 0;
        // The chained assignment clears all three fields.
        Reference = SlipNo = Notes = null;
        PaymentDate = DateTime.Now;
        StatusMessage = null;
    }

    /// <summary>Deleting a receipt takes its effect off the party's balance.</summary>
    [RelayCommand]
    private Task DeletePaymentAsync(CustomerPaymentDto? payment) =>
        RunExclusiveAsync(async () =>
    {
        if (payment == null) return;
        if (!_permissions.CanDelete(PermissionModule.CustomerPayment))
        { StatusMessage = "You don't have permission to delete customer receipts."; return; }
        // Confirm can be replaced. The default shows a Yes/No dialog, and anything but Yes
        // cancels.
        if (!Confirm($"Delete receipt {payment.ReceiptNo} of {Math.Abs(payment.Amount):N2}? It is removed from the customer's balance and the books.")) return;
        try
        {
            await _customerApi.DeletePaymentAsync(payment.Id);
            // Leaves edit mode when the receipt being edited is deleted, so Save cannot target a
            // removed id.
            if (EditingPayment?.Id == payment.Id) EditingPayment = null;
            StatusMessage = $"Receipt {payment.ReceiptNo} deleted.";
            await InitializeAsync();
        }
        catch (Exception ex) { StatusMessage = $"Delete failed: {ex.Message}"; ShakeSignal++; }
    });

    private async Task RecordPaymentCoreAsync()
    {
        // Captured once, so a change to EditingPayment while the save is awaited cannot switch
        // which receipt is updated.
        var editing = EditingPayment;
        if (editing != null)
        {
            await SaveEditCoreAsync(editing);
            return;
        }
        // Edits are checked against CanEdit in SaveEditCoreAsync. This CanAdd check only covers
        // new payments.
        if (!_permissions.CanAdd(PermissionModule.CustomerPayment))
        {
            StatusMessage = "You don't have permission to record customer payments."; ShakeSignal++; return; }
        if (SelectedCustomer == null || Amount <= 0)
        {
            StatusMessage = "Select a customer and enter a payment amount greater than zero."; ShakeSignal++; return; }

        IsBusy = true;
        try
        {
            var id = await _customerApi.RecordPaymentAsync(
                SelectedCustomer.Id, Amount, SelectedPaymentMode, Reference, PaymentDate, SlipNo, Notes,
                moneyAccountId: BankChoice.IdFor(SelectedPaymentMode));
            _lastPaymentId = id; _lastPaymentMode = SelectedPaymentMode!;
            // The slip number, when given, is used in place of the reference on the printed
            // receipt.
            _lastPaymentReference = string.IsNullOrWhiteSpace(SlipNo) ? Reference : SlipNo;

            // A payment RECEIVED reduces what the customer owes.
            var newBalance = CurrentBalance - Amount;
            StatusMessage = $"Payment recorded. New balance: Rs. {newBalance:N2}.";

            // Keep the data needed for the SMS receipt before it's overwritten by InitializeAsync.
            _lastPaymentCustomer = SelectedCustomer;
            _lastPaymentAmount = Amount;
            _lastPaymentDate = PaymentDate;
            _lastPaymentNewBalance = newBalance;
            // CanSendSmsReceipt is a plain computed property, so its change has to be raised by
            // hand.
            OnPropertyChanged(nameof(CanSendSmsReceipt));

            // PaymentDate is left as it was, so the next entry keeps the same date.
            Amount = 0; Reference = null; SlipNo = null; Notes = null;
            // The reload selects the first customer again and queues its detail load after this
            // operation.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}"; ShakeSignal++;
        }
        finally { IsBusy = false; }
    }

    /// <summary>Saves editing a receipt - same mode/reference/date rules as recording one.</summary>
    private async Task SaveEditCoreAsync(CustomerPaymentDto editing)
    {
        if (!_permissions.CanEdit(PermissionModule.CustomerPayment))
        { StatusMessage = "You don't have permission to edit customer receipts."; ShakeSignal++; return; }
        if (Amount <= 0)
        { StatusMessage = "Enter an amount greater than zero."; ShakeSignal++; return; }
        IsBusy = true;
        try
        {
            await _customerApi.UpdatePaymentAsync(editing.Id, new UpdatePartyPaymentDto(
                Amount, SelectedPaymentMode, Reference, PaymentDate, SlipNo, Notes,
                MoneyAccountId: BankChoice.IdFor(SelectedPaymentMode)));
            StatusMessage = $"Receipt {editing.ReceiptNo} saved.";
            EditingPayment = null;
            Amount = 0; Reference = null; SlipNo = null; Notes = null;
            // Unlike a new payment, a saved edit resets the date to now.
            PaymentDate = DateTime.Now;
            await InitializeAsync();
        }
        catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; ShakeSignal++; }
        finally { IsBusy = false; }
    }

    /// <summary>Sends the last recorded payment to the customer's phone as an SMS receipt.</summary>
    [RelayCommand]
    private Task SendSmsReceiptAsync() => RunExclusiveAsync(SendSmsReceiptCoreAsync);

    [RelayCommand]
    private async Task PrintReceiptAsync()
    {
        // Both a missing payment and a missing printer give the same message.
        if (_lastPaymentCustomer == null || _receiptPrinter == null)
        { StatusMessage = "Record a payment first, then print its receipt."; return; }
        var meta = _lastPaymentCustomer.Name + Environment.NewLine +
                   "Balance due now: " + _lastPaymentNewBalance.ToString("N2");
        var line = "Payment received" + (string.IsNullOrWhiteSpace(_lastPaymentReference) ? "" : " - Ref " + _lastPaymentReference);
        try
        {
            await _receiptPrinter.PrintReceiptAsync(new RetailPOS.Client.Core.Services.ReceiptData(
                InvoiceNo: PaymentHistory.FirstOrDefault(h => h.Id == _lastPaymentId)?.ReceiptNo ?? "Receipt " + _lastPaymentId,
                InvoiceDate: _lastPaymentDate,
                CustomerName: meta,
                Lines: new[] { new RetailPOS.Client.Core.Services.ReceiptLine(line, Qty: 1m, UnitPrice: _lastPaymentAmount, LineTotal: _lastPaymentAmount) },
                SubTotal: _lastPaymentAmount, Discount: 0m, Tax: 0m, NetTotal: _lastPaymentAmount,
                AmountPaid: _lastPaymentAmount, Change: 0m, PaymentMode: _lastPaymentMode,
                null, null, "PAYMENT RECEIPT", "سند قبض"),
                default);
            StatusMessage = $"Receipt printed for {_lastPaymentCustomer.Name}.";
        }
        catch (Exception ex) { StatusMessage = $"Could not print the receipt: {ex.Message}"; }
    }

    private async Task SendSmsReceiptCoreAsync()
    {
        if (_lastPaymentCustomer == null) { StatusMessage = "Record a payment first."; ShakeSignal++; return; }
        if (string.IsNullOrWhiteSpace(_lastPaymentCustomer.Phone))
        { StatusMessage = $"{_lastPaymentCustomer.Name} has no phone number on file."; ShakeSignal++; return; }

        IsBusy = true;
        try
        {
            // Settings are read on every send. With no settings the sender label is empty.
            var cfg = await _smsApi.GetSettingsAsync();
            var body = RetailPOS.Application.Services.SmsMessageComposer.PaymentReceipt(
                cfg?.SenderLabel ?? string.Empty, _lastPaymentCustomer.Name,
                _lastPaymentAmount, _lastPaymentDate, _lastPaymentNewBalance);

            var error = await _smsApi.SendTextMessageAsync(_lastPaymentCustomer.Phone, body);
            // A non-null result is the error text and is shown as is. Null means sent.
            if (error != null) { StatusMessage = error; ShakeSignal++; return; }
            StatusMessage = $"SMS receipt sent to {_lastPaymentCustomer.Name}.";
        }
        catch (Exception ex) { StatusMessage = $"Could not send the SMS receipt: {ex.Message}"; ShakeSignal++; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Pay Mode drives the bank-account choice: switching modes moves the "Receive Into"
    /// account with it.
    /// </summary>
    partial void OnSelectedPaymentModeChanged(string? value)
    {
        BankChoice.SetMode(value);
        // Switching to a bank-drawn mode (Bank, Cheque, Card, UPI, Wallet) loads the company accounts if
        // they weren't loaded yet - see LoadBankAccountsAsync.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }

    /// <summary>
    /// Bank accounts are loaded lazily - only when the cashier actually switches to a bank-drawn
    /// Pay Mode - rather than up front. If accounts can't be loaded, BankChoice simply stays as it is.
    /// </summary>
    private bool _bankAccountsLoaded;

    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi == null) return;
        // Takes the gate directly instead of through RunExclusiveAsync. Several mode switches can
        // queue loads, so the flag is checked again once the gate is held.
        await _dbGate.WaitAsync();
        try
        {
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            // Set only after a successful load, so a failed load is tried again on the next switch
            // to a bank-drawn mode.
            _bankAccountsLoaded = true;
            // The mode may have changed while the accounts were loading, so the current one is
            // applied again.
            BankChoice.SetMode(SelectedPaymentMode);
        }
        catch { /* nothing to offer - the server keeps the one-matching-account default */ }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// One DbContext must never run two operations at once. Calls that arrive while an
    /// operation is in progress wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// SemaphoreSlim is not reentrant. An operation running here must never await RunExclusiveAsync
    /// or LoadBankAccountsAsync, or it waits on itself forever. Fire-and-forget calls, as in
    /// OnSelectedCustomerChanged, are fine.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    partial void OnSelectedCustomerChanged(CustomerListItemDto? value)
    {
        // Discarded on purpose. The load queues behind any running operation, and
        // LoadCustomerDetailAsync catches its own failures.
        _ = RunExclusiveAsync(LoadCustomerDetailAsync);
    }
}
