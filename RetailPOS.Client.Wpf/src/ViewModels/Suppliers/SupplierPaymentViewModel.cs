using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Suppliers;

/// <summary>
/// Records payments made to suppliers (cash, cheque, bank transfer and so on)
/// and lets stored payments be edited or deleted.
/// </summary>
public partial class SupplierPaymentViewModel : ObservableObject
{
    private readonly ISupplierApiClient _supplierApi;
    private readonly PermissionContext _permissions;
    private readonly IAccountingApiClient? _accountingApi;
    private bool _bankAccountsLoaded;

    /// <summary>Serialises every database call this view model makes.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>The shared bank-account dropdown, shown once a non-cash mode is picked.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    [ObservableProperty]
    private SupplierListItemDto? _selectedSupplier;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))]
    private SupplierPaymentDto? _editingPayment;

    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = new();
    public ObservableCollection<SupplierPaymentDto> PaymentHistory { get; } = new();

    /// <summary>Asks the user to confirm a deletion; replaceable for tests.</summary>
    public Func<string, bool> Confirm { get; set; } = text =>
        AppDialog.Show(text, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    [ObservableProperty]
    private decimal _amount;
    [ObservableProperty]
    private string _selectedPaymentMode;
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
    [ObservableProperty]
    private string? _statusMessage;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private int _shakeSignal;

    public SupplierPaymentViewModel(ISupplierApiClient supplierApi, PermissionContext permissions,
                                    IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _supplierApi = supplierApi;
        _permissions = permissions;

        PaymentDate = DateTime.Now;
        PaymentModeOptions = new ObservableCollection<string>
        {
            "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr"
        };
        SelectedPaymentMode = "Cash";

        // Started here so the screen fills without an explicit load call; InitialLoadTask lets
        // callers await it.
        InitialLoadTask = RunExclusiveAsync(InitializeAsync);
    }

    public Task InitialLoadTask { get; }

    /// <summary>
    /// Loads the active bank accounts for the dropdown's Bank / transfer modes.
    /// </summary>
    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        // Runs off the payment-mode setter, possibly while another load is still
        // in flight, so it goes through the same gate as every other call.
        await _dbGate.WaitAsync();
        try
        {
            // Checked again inside the gate because two quick non-cash mode picks can both pass
            // the outer check before the first load finishes.
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            // Set only after a successful load; a failed load leaves it false so the next non-cash
            // pick tries again.
            _bankAccountsLoaded = true;
            // The mode may have changed while accounts were loading, and the earlier SetMode ran
            // before any accounts existed, so it is applied again here.
            BankChoice.SetMode(SelectedPaymentMode);
        }
        catch { }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Runs <paramref name="operation"/> with every other database call of this view model
    /// out of its way, so loads, refreshes and saves never overlap.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    public ObservableCollection<string> PaymentModeOptions { get; }

    /// <summary>True while a stored payment is being edited rather than recorded afresh</summary>
    public bool IsEditing => EditingPayment is not null;
    public bool IsNotEditing => EditingPayment is null;

    [RelayCommand]
    private Task RefreshAsync()
    {
        // Guarded like every other database call, so a Refresh can't overlap a
        // Record Payment in flight (or a second Refresh) and have its reload
        // clobbered by the reload the slower of the two ends with.
        return RunExclusiveAsync(InitializeAsync);
    }

    private async Task InitializeAsync()
    {
        try
        {
            var suppliers = await _supplierApi.SearchAsync(null);
            var previousId = SelectedSupplier?.Id;
            SupplierOptions.Clear();

            // Suppliers we owe money to are the ones you most often record a
            // payment against - list them first; the rest of the catalogue
            // stays in the dropdown below alphabetically.
            foreach (var supplier in suppliers
                .Where(s => s.IsActive)
                .OrderByDescending(s => s.CurrentBalance > 0)
                .ThenByDescending(s => s.CurrentBalance > 0 ? s.CurrentBalance : 0m)
                .ThenBy(s => s.Name))
            {
                SupplierOptions.Add(supplier);
            }

            // Keeps the previously selected supplier if still listed; otherwise picks the largest
            // owed balance, or the first name if nothing is owed; null when the list is empty.
            SelectedSupplier = SupplierOptions.FirstOrDefault(s => s.Id == previousId)
                               ?? SupplierOptions.FirstOrDefault(s => s.CurrentBalance > 0)
                               ?? SupplierOptions.FirstOrDefault();

            if (SupplierOptions.Count == 0)
                StatusMessage = "No active suppliers found.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load suppliers: {ex.Message} - press Refresh to try again.";
        }
    }

    private async Task LoadSupplierDetailAsync()
    {
        if (SelectedSupplier is null) return;
        try
        {
            CurrentBalance = await _supplierApi.GetBalanceAsync(SelectedSupplier.Id);
            var history = await _supplierApi.GetPaymentHistoryAsync(SelectedSupplier.Id);
            PaymentHistory.Clear();
            foreach (var item in history) PaymentHistory.Add(item);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this supplier's details: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task RecordPaymentAsync()
    {
        return RunExclusiveAsync(RecordPaymentCoreAsync);
    }

    [RelayCommand]
    private void EditPayment(SupplierPaymentDto? payment)
    {
        if (payment is null) return;
        if (payment.PaymentMode == "SetOff")
        {
            StatusMessage = "A set-off cannot be edited - delete it and set off the right amount again.";
            return;
        }

        EditingPayment = payment;
        // The stored amount may carry a sign; the form shows its magnitude, and saving sends that
        // positive figure.
        Amount = Math.Abs(payment.Amount);   // show it positive
        // Modes outside the option list show as Cash, so saving the edit stores Cash.
        SelectedPaymentMode = PaymentModeOptions.Contains(payment.PaymentMode) ? payment.PaymentMode : "Cash";
        BankChoice.Select(payment.MoneyAccountId);
        Reference = payment.Reference;
        SlipNo = payment.SlipNo;
        Notes = payment.Notes;
        PaymentDate = payment.PaymentDate;
        StatusMessage = $"Editing payment {payment.ReceiptNo} - change it and press Save changes.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingPayment = null;
        Amount = 0;
        // Chained assignment clears all three fields at once.
        Reference = SlipNo = Notes = null;
        PaymentDate = DateTime.Now;
        StatusMessage = null;
    }

    [RelayCommand]
    private Task DeletePaymentAsync(SupplierPaymentDto? payment)
    {
        return RunExclusiveAsync(async () =>
        {
            if (payment is null) return;

            if (!_permissions.CanDelete(PermissionModule.SupplierPayments))
            {
                StatusMessage = "You don't have permission to delete supplier payments.";
                return;
            }

            // The dialog runs while the gate is held, so other loads and saves wait until it is
            // answered.
            if (!Confirm($"Delete payment {payment.ReceiptNo} of {Math.Abs(payment.Amount):N2}? It is removed from the supplier's balance and the books."))
                return;

            try
            {
                await _supplierApi.DeletePaymentAsync(payment.Id);
                // Leaves edit mode if the removed payment was the one being edited, so Save cannot
                // target a deleted row.
                if (EditingPayment?.Id == payment.Id) EditingPayment = null;
                StatusMessage = $"Payment {payment.ReceiptNo} deleted.";
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Delete failed: {ex.Message}";
                ShakeSignal++;
            }
        });
    }

    private async Task RecordPaymentCoreAsync()
    {
        // Save mode rewrites the shown row in place rather than recording a fresh payment - the amount typed is
        // the whole new figure for that row, not a top-up on top of what is already there.
        if (EditingPayment is { } editing)
        {
            // The edit path checks edit permission, not add permission.
            await SaveEditCoreAsync(editing);
            return;
        }

        if (!_permissions.CanAdd(PermissionModule.SupplierPayments))
        {
            StatusMessage = "You don't have permission to record supplier payments.";
            ShakeSignal++;
            return;
        }

        // Rejects zero and negative amounts as well as a missing supplier.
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
                SelectedPaymentMode,
                Reference,
                PaymentDate,
                SlipNo,
                Notes,
                moneyAccountId: BankChoice.IdFor(SelectedPaymentMode));

            // Works from the balance shown before the refresh: 1,500 owed and 400 paid shows
            // 1,100.
            StatusMessage = $"Payment recorded. New balance owed: Rs. {(CurrentBalance - Amount):N2}.";
            Amount = 0;
            Reference = null;
            SlipNo = null;
            Notes = null;

            // Re-selecting a supplier queues the balance and history reload behind this operation.
            await InitializeAsync();   // refresh balances and history
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveEditCoreAsync(SupplierPaymentDto editing)
    {
        if (!_permissions.CanEdit(PermissionModule.SupplierPayments))
        {
            StatusMessage = "You don't have permission to edit supplier payments.";
            ShakeSignal++;
            return;
        }
        if (Amount <= 0)
        {
            StatusMessage = "Enter an amount greater than zero.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            await _supplierApi.UpdatePaymentAsync(editing.Id, new UpdatePartyPaymentDto(
                Amount, SelectedPaymentMode, Reference, PaymentDate, SlipNo, Notes,
                BankChoice.IdFor(SelectedPaymentMode)));

            StatusMessage = $"Payment {editing.ReceiptNo} saved.";
            EditingPayment = null;
            Amount = 0;
            Reference = SlipNo = Notes = null;
            PaymentDate = DateTime.Now;

            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedSupplierChanged(SupplierListItemDto? value)
    {
        // Fire-and-forget, because this setter also runs inside InitializeAsync while the gate is
        // held; the gate is not re-entrant, so awaiting here would deadlock. The detail load
        // queues and runs once the current operation releases.
        _ = RunExclusiveAsync(LoadSupplierDetailAsync);
    }

    partial void OnSelectedPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        // Accounts load at most once, and only when a mode that uses a bank account is chosen.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }
}
