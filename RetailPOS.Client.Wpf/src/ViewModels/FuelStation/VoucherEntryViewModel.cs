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
/// Receipt and Payment entry: records a cash / bank / wallet collection or payment
/// against a customer or supplier account, and lists the day's recorded vouchers.
/// </summary>
public abstract partial class VoucherEntryViewModel : ObservableObject
{
    protected VoucherEntryViewModel(
        ICashVoucherApiClient api,
        IAccountingApiClient accountingApi,
        PermissionContext permissions,
        UserSessionService session,
        LocalizationService loc,
        string direction)
    {
        _api = api;
        _accountingApi = accountingApi;
        _permissions = permissions;
        _session = session;
        _loc = loc;
        _direction = direction;
        PaymentModeOptions = new ObservableCollection<string>
        { "Cash", "Bank", "Cheque", "Card", "Wallet", "UpiQr" };
        // Set on the field, so OnSelectedPaymentModeChanged does not run for the default mode.
        // LoadAsync applies it once the bank accounts have loaded.
        _selectedPaymentMode = "Cash";
        // The initial load goes through the same gate as every other backend call, so an
        // operator action fired while it is still running waits behind it.
        InitialLoadTask = RunExclusiveAsync(LoadAsync);
    }

    private readonly ICashVoucherApiClient _api;
    private readonly IAccountingApiClient _accountingApi;
    // Serialises every backend call this ViewModel makes with every other one.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly LocalizationService _loc;
    private readonly string _direction;    // "Receipt" | "Payment"

    public ObservableCollection<VoucherPartyDto> Parties { get; } = new();
    public ObservableCollection<SavedVoucherDto> Recorded { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))]
    private SavedVoucherDto? _editingVoucher;

    // Settable rather than calling AppDialog.Show directly, so the delete confirmation
    // can be replaced.
    public Func<string, bool> Confirm { get; set; } = text =>
        AppDialog.Show(text, "Delete", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// Owns the Bank-account list and the account chosen for the current payment mode.
    /// </summary>
    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>The first load started by the constructor.</summary>
    public Task InitialLoadTask { get; }

    [ObservableProperty] private VoucherPartyDto? _selectedParty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _selectedPaymentMode;
    [ObservableProperty] private string? _reference;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _balanceText;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Incremented on every rejected record, so the view can react with a shake.
    /// </summary>
    [ObservableProperty] private int _shakeSignal;

    public string Title => _loc[IsReceipt ? "Voucher.ReceiptTitle" : "Voucher.PaymentTitle"];
    public string Hint => _loc[IsReceipt ? "Voucher.ReceiptHint" : "Voucher.PaymentHint"];
    public string PartyLabel => _loc[IsReceipt ? "Voucher.ReceivedFrom" : "Voucher.PaidTo"];
    public string AmountLabel => _loc[IsReceipt ? "Voucher.AmountReceived" : "Voucher.AmountPaid"];
    public string ActionLabel => _loc[IsReceipt ? "Voucher.RecordReceipt" : "Voucher.RecordPayment"];
    public bool IsReceipt => _direction == "Receipt";
    public ObservableCollection<string> PaymentModeOptions { get; }
    public bool IsEditing => EditingVoucher is not null;
    public bool IsNotEditing => EditingVoucher is null;

    /// <summary>
    /// Serialises backend calls against each other, so a double-tap queues rather than
    /// racing two requests.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _gate.WaitAsync();
        try { await operation(); }
        finally { _gate.Release(); }
    }

    private async Task LoadAsync()
    {
        try
        {
            var parties = await _api.GetPartiesAsync();
            // Cleared only after the fetch succeeds, so a failed load leaves the previous list in
            // place.
            Parties.Clear();
            foreach (var p in parties) Parties.Add(p);

            // Loaded once per open, not per selection.
            await BankChoice.LoadAsync(_accountingApi);
            // Applied after the account list loads so the default mode can find its account.
            BankChoice.SetMode(SelectedPaymentMode);

            await LoadTodayAsync();
        }
        catch (Exception ex) { StatusMessage = _loc["Voucher.LoadFailed"] + " " + ex.Message; }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(LoadAsync);

    /// <summary>
    /// The entry date to use instead of the machine clock. `null` (the default) uses
    /// today's date for the list and the current time for new vouchers.
    /// </summary>
    public DateTime? EntryDateOverride { get; set; }

    // The day's recorded list for this terminal and this direction.
    private async Task LoadTodayAsync()
    {
        // The override's time part is dropped, so any time on the chosen day lists that whole day.
        var list = await _api.ListAsync((EntryDateOverride ?? DateTime.Today).Date, _session.TerminalId);
        Recorded.Clear();
        // A null result is treated as an empty day. Only this screen's direction is kept.
        foreach (var v in list ?? Array.Empty<SavedVoucherDto>())
            if (v.Direction == _direction) Recorded.Add(v);
    }

    // Receipt and Payment have separate permission modules.
    private PermissionModule Module(SavedVoucherDto? v = null) =>
        (v?.Kind ?? (IsReceipt ? "Customer" : "Supplier")) switch
        {
            "Customer" => PermissionModule.CustomerReceipt,
            "Supplier" => PermissionModule.SupplierPayment,
            _ => IsReceipt ? PermissionModule.CustomerReceipt : PermissionModule.SupplierPayment
        };

    partial void OnSelectedPartyChanged(VoucherPartyDto? value)
    {
        BalanceText = null;
        // The balance load is started without awaiting and queues behind any running call. The
        // balance text is cleared right away, so the old party's balance never shows against the
        // new one while the load waits.
        if (value is not null)
            _ = RunExclusiveAsync(() => LoadBalanceAsync(value));
    }

    partial void OnSelectedPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
    }

    [RelayCommand]
    private void EditVoucher(SavedVoucherDto? voucher)
    {
        if (voucher is null) return;
        // A Set Off cannot be edited; it has to be deleted and set off again.
        if (voucher.PaymentMode == "SetOff")
        {
            Fail("A set-off cannot be edited - delete it and set off the right amount again.");
            return;
        }

        EditingVoucher = voucher;
        // Falls back to the current selection when the voucher's party is not in the list. An
        // unchanged selection raises no change, so the shown balance stays.
        SelectedParty = Parties.FirstOrDefault(p => p.Kind == voucher.Kind && p.Id == voucher.PartyId)
            ?? SelectedParty;
        AmountText = voucher.Amount.ToString("0.##");
        // A mode outside the offered options falls back to Cash. SetOff never reaches here.
        SelectedPaymentMode = PaymentModeOptions.Contains(voucher.PaymentMode)
            ? voucher.PaymentMode : "Cash";
        // Selected directly as well, since the mode may not have changed and then
        // SetMode() is not called.
        BankChoice.Select(voucher.MoneyAccountId);
        Reference = voucher.Reference;
        Notes = voucher.Notes;
        StatusMessage = string.Format(_loc["Voucher.Editing"], voucher.VoucherNo);
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Party and payment mode are kept, so the balance shown stays valid after cancelling.
        EditingVoucher = null;
        AmountText = string.Empty;
        Reference = null;
        Notes = null;
        StatusMessage = null;
    }

    [RelayCommand]
    private Task DeleteVoucherAsync(SavedVoucherDto? voucher) => RunExclusiveAsync(async () =>
    {
        if (voucher is null) return;
        // Checked against the voucher's own kind, not this screen's direction.
        if (!_permissions.CanDelete(Module(voucher)))
        {
            Fail(_loc["Voucher.NoDeletePermission"]);
            return;
        }

        var amount = voucher.Amount.ToString("N2");
        // The confirmation runs inside the gate, so every other backend call waits while the
        // dialog is open.
        if (!Confirm(string.Format(_loc["Voucher.ConfirmDelete"], voucher.VoucherNo,
            voucher.PartyName, amount)))
            return;

        IsBusy = true;
        try
        {
            await _api.DeleteAsync(voucher.Kind, voucher.Id);
            // Matched on Kind as well as Id, since the API addresses a voucher by both.
            if (EditingVoucher?.Id == voucher.Id && EditingVoucher.Kind == voucher.Kind)
                CancelEdit();

            StatusMessage = string.Format(_loc["Voucher.Deleted"], voucher.VoucherNo);
            await LoadTodayAsync();
            // Refresh the balance the deletion just changed.
            if (SelectedParty is not null)
                await LoadBalanceAsync(SelectedParty);
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally { IsBusy = false; }
    });

    /// <summary>
    /// Saves the voucher being edited. <paramref name="editing"/> is captured by the
    /// caller inside the gate; <paramref name="amount"/> is already validated by the caller.
    /// </summary>
    private async Task SaveEditCoreAsync(SavedVoucherDto editing, decimal amount)
    {
        if (!_permissions.CanEdit(Module(editing)))
        {
            Fail(_loc["Voucher.NoEditPermission"]);
            return;
        }

        IsBusy = true;
        try
        {
            // The original date and slip number are sent back unchanged.
            await _api.UpdateAsync(editing.Kind, editing.Id,
                new UpdatePartyPaymentDto(
                    amount,
                    SelectedPaymentMode,
                    Reference,
                    editing.Date,
                    editing.SlipNo,
                    Notes,
                    BankChoice.IdFor(SelectedPaymentMode)));

            StatusMessage = string.Format(_loc["Voucher.Saved"], editing.VoucherNo);
            // Edit mode is left only after the update succeeds. On failure the fields stay filled
            // for a retry.
            EditingVoucher = null;
            AmountText = string.Empty;
            Reference = null;
            Notes = null;

            await LoadTodayAsync();
            // An edit changes the party's balance just as a new voucher does.
            if (SelectedParty is { } editedParty)
                await LoadBalanceAsync(editedParty);
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally { IsBusy = false; }
    }

    private async Task LoadBalanceAsync(VoucherPartyDto party)
    {
        // A failed balance display must not flash an error over the entry screen.
        try
        {
            var balance = await _api.GetBalanceAsync(party.Kind, party.Id);
            // Ignore stale responses if the clerk has already switched parties.
            if (SelectedParty == party) BalanceText = BalanceLine(party.Kind, balance);
        }
        catch { }
    }

    /// <summary>
    /// Any kind other than Customer or Supplier uses the generic account wording.
    /// </summary>
    private string BalanceLine(string kind, decimal balance) =>
        string.Format(_loc[kind switch
        {
            "Customer" => "Voucher.BalanceCustomer",
            "Supplier" => "Voucher.BalanceSupplier",
            _ => "Voucher.BalanceAccount"
        }], balance.ToString("N2"));

    [RelayCommand]
    private Task RecordAsync() => RunExclusiveAsync(RecordCoreAsync);

    private async Task RecordCoreAsync()
    {
        // Captured once, inside the gate, so a Cancel clicked while this waited is honoured.
        var editing = EditingVoucher;

        if (editing is not null)
        {
            // Save Edit, not a fresh record.
            if (!decimal.TryParse(AmountText, out var editAmount) || editAmount <= 0)
            {
                Fail(_loc["Voucher.EnterAmount"]);
                return;
            }
            await SaveEditCoreAsync(editing, editAmount);
            return;
        }

        // New records are checked by direction alone, while edits and deletes use the voucher's
        // kind.
        var module = IsReceipt ? PermissionModule.CustomerReceipt : PermissionModule.SupplierPayment;
        if (!_permissions.CanAdd(module))
        {
            Fail(_loc["Voucher.NoPermission"]);
            return;
        }
        // Captured once, so the request and the balance line refer to the same party even if the
        // selection changes during the await.
        var party = SelectedParty;
        if (party == null) { Fail(_loc["Voucher.PickParty"]); return; }
        // Parsed with the current culture. Empty text, zero and negative amounts are all rejected.
        if (!decimal.TryParse(AmountText, out var amount) || amount <= 0)
        {
            Fail(_loc["Voucher.EnterAmount"]);
            return;
        }

        IsBusy = true;
        try
        {
            // The override is sent with its time part intact. Without one, the voucher carries the
            // current local time.
            var result = await _api.RecordAsync(new VoucherInputDto(
                _direction,
                party.Kind,
                party.Id,
                amount,
                SelectedPaymentMode,
                // The ledger account the money went through.
                BankChoice.IdFor(SelectedPaymentMode),
                EntryDateOverride ?? DateTime.Now,
                Reference,
                Notes,
                _session.TerminalId));

            StatusMessage = string.Format(_loc["Voucher.Recorded"],
                result.VoucherNo, result.PartyName, amount.ToString("N2"));
            AmountText = string.Empty;
            Reference = null;
            Notes = null;
            // Uses the balance returned with the new voucher rather than a fresh read. If the
            // clerk picked another party meanwhile, that party's queued balance load runs after
            // this and overwrites it.
            BalanceText = BalanceLine(party.Kind, result.NewBalance);

            // Re-read the day so the voucher appears in the list under its own number.
            try { await LoadTodayAsync(); }
            catch (Exception loadEx)
            {
                StatusMessage += " " + _loc["Voucher.LoadFailed"] + " " + loadEx.Message;
            }
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rejected-save feedback: the message in the status bar plus the shake signal.
    /// </summary>
    private void Fail(string message)
    {
        StatusMessage = message;
        // Incremented rather than toggled, so two failures in a row still each raise a change.
        ShakeSignal++;
    }
}

/// <summary>Customer receipt entry.</summary>
public sealed class ReceiptEntryViewModel : VoucherEntryViewModel
{
    public ReceiptEntryViewModel(ICashVoucherApiClient api, IAccountingApiClient accountingApi,
        PermissionContext permissions, UserSessionService session, LocalizationService loc)
        : base(api, accountingApi, permissions, session, loc, "Receipt") { }
}

/// <summary>Supplier payment entry.</summary>
public sealed class PaymentEntryViewModel : VoucherEntryViewModel
{
    public PaymentEntryViewModel(ICashVoucherApiClient api, IAccountingApiClient accountingApi,
        PermissionContext permissions, UserSessionService session, LocalizationService loc)
        : base(api, accountingApi, permissions, session, loc, "Payment") { }
}
