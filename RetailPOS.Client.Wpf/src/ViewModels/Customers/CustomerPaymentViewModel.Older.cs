/*
 * Runs the customer payment screen. It loads the customers with receivables, then loads the
 * selected customer's balance and payment history. It records a payment and then reloads the list.
 * It can also text a receipt for the last recorded payment. Every API call goes through one
 * single-slot semaphore, so the initial load, refreshes, selection-driven detail loads, saves and
 * SMS sends run one after another. Bank accounts load lazily, the first time a mode that uses a
 * bank account is chosen.
 */
namespace RetailPOS.Client.Wpf.ViewModels.Customers;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

/// <summary>
/// Drives the Customer Payment screen: shows each customer's outstanding balance, records a payment that lowers
/// it, and shows that customer's payment history beside it.
/// </summary>
public partial class CustomerPaymentViewModel : ObservableObject
{
    private readonly ICustomerApiClient _customerApi;
    private readonly PermissionContext _permissions;
    private readonly ISmsApiClient _smsApi;
    /// <summary>
    /// Optional; when null, bank-account loading is skipped entirely and BankChoice is never
    /// loaded.
    /// </summary>
    private readonly IAccountingApiClient? _accountingApi;
    /// <summary>
    /// Set only after a successful bank-account load, so a failed load leaves it false and the next
    /// switch to a bank-using mode tries again.
    /// </summary>
    private bool _bankAccountsLoaded;

    /// <summary>
    /// Gate that lets only one API operation of this view model run at a time. Every DB
    /// op on this VM is funnelled through <see cref="RunExclusiveAsync"/>.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>Bank-account dropdown for cheque/card payments (disabled for cash/wallet).</summary>
    public BankAccountChoice BankChoice { get; } = new();

    [ObservableProperty]
    private CustomerListItemDto? selectedCustomer;

    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private string selectedPaymentMode;

    [ObservableProperty]
    private string? reference;

    [ObservableProperty]
    private string? slipNo;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private DateTime paymentDate;

    [ObservableProperty]
    private decimal currentBalance;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private int shakeSignal;

    /// <summary>
    /// Snapshot of the most recent recorded payment — captured before the form is cleared, so SMS-receipt
    /// helper can still compose the right message after pressing Refresh.
    /// </summary>
    private CustomerListItemDto? _lastPaymentCustomer;
    /// <summary>
    /// Amount, date and computed balance of that payment, read by the SMS receipt so later edits to
    /// the form fields don't change the message.
    /// </summary>
    private decimal _lastPaymentAmount;
    private System.DateTime _lastPaymentDate;
    private decimal _lastPaymentNewBalance;

    public CustomerPaymentViewModel(ICustomerApiClient customerApi, PermissionContext permissions, ISmsApiClient smsApi, IAccountingApiClient? accountingApi = null)
    {
        _accountingApi  = accountingApi;
        _customerApi = customerApi;
        _permissions = permissions;
        _smsApi      = smsApi;
        PaymentDate = DateTime.Now;
        PaymentModeOptions = new ObservableCollection<string> { "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr" };
        SelectedPaymentMode = "Cash";
        // The first load is started here under the gate; InitialLoadTask exposes it so callers can
        // await it, and any command issued meanwhile queues behind it.
        InitialLoadTask = RunExclusiveAsync(InitializeAsync);
    }

    public Task InitialLoadTask { get; }

    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        // Takes the gate directly rather than through RunExclusiveAsync so it can swallow
        // failures; the flag is rechecked after waiting, so two quick mode switches load the list
        // only once.
        await _dbGate.WaitAsync();
        try
        {
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // Re-applies the current mode, which may have changed while the list was loading.
            BankChoice.SetMode(SelectedPaymentMode);
        }
        catch { /* non-blocking */ }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Serializes everything this VM does against the API. Every command/initial-load/selection runs through
    /// here so at most one outbound <c>_customerApi.*</c> call is in flight at any time.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();

    public ObservableCollection<CustomerPaymentDto> PaymentHistory { get; } = new();

    public ObservableCollection<string> PaymentModeOptions { get; }

    public bool CanSendSmsReceipt => _lastPaymentCustomer is not null;

    // Fires for every change of the customer dropdown (manual selection, pre-selection after loading).
    partial void OnSelectedCustomerChanged(CustomerListItemDto? value)
    {
        // Discarded rather than awaited: when the selection changes inside InitializeAsync the
        // gate is still held, and SemaphoreSlim is not reentrant, so the detail load simply queues
        // and runs once the current operation releases the gate.
        _ = RunExclusiveAsync(LoadCustomerDetailAsync);
    }

    partial void OnSelectedPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        // Loading is deferred until a mode that uses a bank account is picked, and skipped once a
        // load has succeeded.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        try
        {
            var customers = await _customerApi.GetReceivablesAsync();
            CustomerOptions.Clear();
            foreach (var customer in customers)
                CustomerOptions.Add(customer);

            // Pre-selecting the first customer (or null for an empty list) fires
            // OnSelectedCustomerChanged, which queues the detail load.
            SelectedCustomer = CustomerOptions.FirstOrDefault();
            if (CustomerOptions.Count == 0) StatusMessage = "No customers currently owe a balance.";
        }
        catch (Exception ex)
        {
            // Failures are reported, not thrown, so InitialLoadTask and Refresh complete normally.
            StatusMessage = "Could not load customers: " + ex.Message + " - press Refresh to try again.";
        }
    }

    private async Task LoadCustomerDetailAsync()
    {
        // With nothing selected, as after an empty reload, no API calls are made.
        if (SelectedCustomer is null) return;
        try
        {
            CurrentBalance = await _customerApi.GetBalanceAsync(SelectedCustomer.Id);
            var history = await _customerApi.GetPaymentHistoryAsync(SelectedCustomer.Id);
            PaymentHistory.Clear();
            foreach (var payment in history)
                PaymentHistory.Add(payment);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this customer's details: " + ex.Message;
        }
    }

    /// <summary>
    /// Thin public/command entry that funnels through the serialization gate. The actual request body lives in
    /// <see cref="RecordPaymentCoreAsync"/>.
    /// </summary>
    [RelayCommand]
    private Task RecordPaymentAsync() => RunExclusiveAsync(RecordPaymentCoreAsync);

    private async Task RecordPaymentCoreAsync()
    {
        // Checks run in order, permission and then input; either rejection bumps ShakeSignal, so
        // the value changes even when the same error repeats.
        if (!_permissions.CanAdd(PermissionModule.CustomerPayment))
        {
            StatusMessage = "You don't have permission to record customer payments.";
            ShakeSignal++;
            return;
        }
        if (SelectedCustomer is null || Amount <= 0)
        {
            StatusMessage = "Select a customer and enter a payment amount greater than zero.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            await _customerApi.RecordPaymentAsync(SelectedCustomer.Id, Amount, SelectedPaymentMode, Reference, PaymentDate, SlipNo, Notes, null, BankChoice.IdFor(SelectedPaymentMode));
            // Computed locally from the balance loaded for this customer, not re-read from the
            // API. With 1500.00 owed and 400 paid, the message shows 1,100.00 (N2 under the
            // current culture).
            var newBalance = CurrentBalance - Amount;
            StatusMessage  = "Payment recorded. New balance: Rs. " + newBalance.ToString("N2") + ".";
            // The snapshot is taken only after the API call succeeds, so a failed save leaves the
            // previous receipt data and the filled form in place.
            _lastPaymentCustomer   = SelectedCustomer;
            _lastPaymentAmount     = Amount;
            _lastPaymentDate       = PaymentDate;
            _lastPaymentNewBalance = newBalance;
            // CanSendSmsReceipt is computed, so its change is raised by hand.
            OnPropertyChanged(nameof(CanSendSmsReceipt));

            Amount = 0;
            Reference = null;
            SlipNo = null;
            Notes = null;
            // Called directly, not via RunExclusiveAsync, because this already runs inside the
            // gate, and re-entering it would wait forever. If this reload fails, its own message
            // replaces the success text even though the payment was saved.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task SendSmsReceiptAsync() => RunExclusiveAsync(SendSmsReceiptCoreAsync);

    private async Task SendSmsReceiptCoreAsync()
    {
        if (_lastPaymentCustomer is null) { StatusMessage = "Record a payment first."; ShakeSignal++; return; }
        if (string.IsNullOrWhiteSpace(_lastPaymentCustomer.Phone))
        {
            StatusMessage = $"{_lastPaymentCustomer.Name} has no phone number on file."; ShakeSignal++; return;
        }

        IsBusy = true;
        try
        {
            var settings = await _smsApi.GetSettingsAsync();
            // A null settings object yields an empty sender label rather than an error.
            var body = SmsMessageComposer.PaymentReceipt(
                settings?.SenderLabel ?? string.Empty,
                _lastPaymentCustomer.Name,
                _lastPaymentAmount,
                _lastPaymentDate,
                _lastPaymentNewBalance);
            // A non-null return is the failure text shown to the user; null means the message was
            // sent.
            var error = await _smsApi.SendTextMessageAsync(_lastPaymentCustomer.Phone, body);
            if (error is not null) { StatusMessage = error; ShakeSignal++; return; }
            StatusMessage = $"SMS receipt sent to {_lastPaymentCustomer.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "SMS send failed: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
