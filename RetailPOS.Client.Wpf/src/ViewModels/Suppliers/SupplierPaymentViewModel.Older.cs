/*
 * Records payments to suppliers: it loads the active suppliers, picks one, shows that supplier's
 * balance and payment history, and posts new payments through the supplier API. The supplier list
 * load, the detail load triggered by a selection change and the payment save all go through
 * RunExclusiveAsync, which holds a one-slot semaphore, so they run one at a time. Bank accounts
 * are loaded under the same semaphore, and only when a payment mode that uses a bank account is
 * first chosen. After a successful save the supplier list is reloaded while the semaphore is still
 * held.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Suppliers;

public partial class SupplierPaymentViewModel : ObservableObject
{
    private readonly ISupplierApiClient _supplierApi;
    private readonly PermissionContext _permissions;

    /// <summary>Shared bank-account + cheque-no state for the payment-mode row.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    private readonly IAccountingApiClient? _accountingApi;
    private bool _bankAccountsLoaded;

    public SupplierPaymentViewModel(ISupplierApiClient supplierApi, PermissionContext permissions,
        IAccountingApiClient? accountingApi = null)
    {
        // This is assigned before SelectedPaymentMode is set below, because that setter can start
        // LoadBankAccountsAsync, which checks this field.
        _accountingApi = accountingApi;
        _supplierApi = supplierApi;
        _permissions = permissions;
        PaymentDate = DateTime.Now;
        PaymentModeOptions = new ObservableCollection<string>
        {
            "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr"
        };
        // Setting the mode here runs OnSelectedPaymentModeChanged, so BankChoice starts in the
        // same mode as the picker.
        SelectedPaymentMode = "Cash";
        // Serialize the initial load the same way RefreshCommand does, so the constructor's
        // fire-and-forget call can never race a user 'Refresh' click.
        InitialLoadTask = RunExclusiveAsync(InitializeAsync);
    }

    /// <summary>
    /// Exposes the constructor's supplier load so it can be awaited.
    /// </summary>
    public System.Threading.Tasks.Task InitialLoadTask { get; }
    
    private async System.Threading.Tasks.Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _dbGate.WaitAsync();
        try
        {
            // The flag is checked inside the gate, so two bank-mode selections made close together
            // still load the accounts only once.
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // The mode is applied again because it may have changed while the accounts were
            // loading.
            BankChoice.SetMode(SelectedPaymentMode);
        }
        catch { /* non-fatal */ }
        finally { _dbGate.Release(); }
    }
    // Per-VM gate: this VM's constructor-time InitializeAsync/LoadSupplierDetailAsync chain
    // must not race the VM's own refresh/save commands.
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    /// <summary>
    /// The semaphore is not reentrant. Code already running inside an operation must call the inner
    /// method directly, not this wrapper.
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

    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();

    public ObservableCollection<string> PaymentModeOptions { get; }

    [ObservableProperty]
    private SupplierListItemDto? _selectedSupplier;

    /// <summary>
    /// The task is discarded. When InitializeAsync sets the selection while holding the gate, this
    /// detail load waits and runs after InitializeAsync releases the gate.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierListItemDto? value)
    {
        _ = RunExclusiveAsync(LoadSupplierDetailAsync);
    }
    [ObservableProperty]
    private decimal _amount;

    [ObservableProperty]
    private string? _selectedPaymentMode = null!;

    partial void OnSelectedPaymentModeChanged(string? value)
    {
        BankChoice.SetMode(value);
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value)) _ = LoadBankAccountsAsync();
    }

    [ObservableProperty]
    private string? _reference;

    [ObservableProperty]
    private string? _slipNo;

    [ObservableProperty]
    private string? _notes;

    [ObservableProperty]
    private DateTime _paymentDate;

    [ObservableProperty]
    private decimal _currentBalance;

    public ObservableCollection<SupplierPaymentDto> PaymentHistory { get; } = new();

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private int _shakeSignal;

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(InitializeAsync);

    private async Task InitializeAsync()
    {
        try
        {
            IReadOnlyList<SupplierListItemDto> suppliers = await _supplierApi.SearchAsync(null);
            var previousId = SelectedSupplier?.Id;
            SupplierOptions.Clear();
            // Inactive suppliers are dropped, and the rest are ordered by the most owed first.
            foreach (SupplierListItemDto s in suppliers.Where(s => s.IsActive).OrderByDescending(s => s.CurrentBalance))
                SupplierOptions.Add(s);
            // Keeps the previously selected supplier if still listed; otherwise preselects the first
            // supplier still owed money, or the first in the list if none is.
            // Stays null when the list is empty.
            SelectedSupplier = SupplierOptions.FirstOrDefault(s => s.Id == previousId)
                               ?? SupplierOptions.FirstOrDefault(s => s.CurrentBalance > 0)
                               ?? SupplierOptions.FirstOrDefault();
            if (SupplierOptions.Count == 0) StatusMessage = "No active suppliers found.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load suppliers: {ex.Message} - press Refresh to try again.";
        }
    }

    private async Task LoadSupplierDetailAsync()
    {
        // With no supplier selected, the previous balance and history stay on screen.
        if (SelectedSupplier is null) return;
        try
        {
            decimal balance = await _supplierApi.GetBalanceAsync(SelectedSupplier.Id);
            // The balance is set before the history is fetched. If the history call fails, the new
            // balance is shown next to the old history.
            CurrentBalance = balance;

            IReadOnlyList<SupplierPaymentDto> history = await _supplierApi.GetPaymentHistoryAsync(SelectedSupplier.Id);
            PaymentHistory.Clear();
            foreach (var payment in history) PaymentHistory.Add(payment);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this supplier's details: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task RecordPaymentAsync() => RunExclusiveAsync(RecordPaymentCoreAsync);

    private async Task RecordPaymentCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Payments))
        {
            StatusMessage = "You don't have permission to record supplier payments.";
            ShakeSignal++;
            return;
        }
        // Zero and negative amounts are rejected. Each rejection increments ShakeSignal so the
        // view can react.
        if (SelectedSupplier is null || Amount <= 0)
        {
            StatusMessage = "Select a supplier and enter a payment amount greater than zero.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            await _supplierApi.RecordPaymentAsync(
                SelectedSupplier.Id,
                Amount,
                SelectedPaymentMode!,
                Reference,
                PaymentDate,
                SlipNo,
                Notes,
                pettyCashSessionId: null,
                bankAccountId: BankChoice.IdFor(SelectedPaymentMode));

            // The new balance is worked out locally from the balance loaded before the save. For
            // example, 12,500 owed minus a 2,000 payment shows "Rs. 10,500.00".
            StatusMessage = $"Payment recorded. New balance owed: Rs. {CurrentBalance - Amount:N2}.";
            Amount = 0;
            Reference = SlipNo = Notes = null;
            // InitializeAsync is called directly because this method already holds _dbGate; going
            // through RunExclusiveAsync would wait forever on the semaphore.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            // IsBusy covers the save and the reload, but not the validation failures, which return
            // earlier.
            IsBusy = false;
        }
    }
}
