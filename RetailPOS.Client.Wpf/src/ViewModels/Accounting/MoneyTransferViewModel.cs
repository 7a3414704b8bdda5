/*
 * Backs a WPF screen that records, edits, lists and deletes transfers between the business's
 * accounts through IMoneyTransferApiClient. The constructor builds the kind choices and starts a
 * refresh. LoadCoreAsync caches the accounts and reloads the list, and FillAccountLists splits
 * that cache into From and To choices for the selected kind. Every command that calls the server
 * goes through RunAsync, which runs one operation at a time on a semaphore, sets IsBusy and shows
 * any exception in StatusMessage. One entry form serves both create and edit: a non-null
 * EditingTransfer turns Save into an update, and ClearForm returns the form to create mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

/// <summary>The transfer kinds (values match the domain kinds), with a display name.</summary>
public record MoneyTransferKindOption(string Value, string Display);

/// <summary>A money transfer row, with the account names used for display and search.</summary>
public record MoneyTransferRow(MoneyTransferDto Transfer, string KindDisplay)
{
    /// <summary>
    /// Joins the number, both account names, reference, notes and the localized kind with spaces; a
    /// null Reference or Notes adds nothing.
    /// </summary>
    public string Searchable => $"{Transfer.TransferNo} {Transfer.FromAccountName} {Transfer.ToAccountName} " +
                                $"{Transfer.Reference} {Transfer.Notes} {KindDisplay}";
}

/// <summary>
/// Records money moved between the business's own accounts: cash deposits and
/// withdrawals, cheque cashing and bank-to-bank transfers.
/// </summary>
public partial class MoneyTransferViewModel : ObservableObject
{
    private readonly IMoneyTransferApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Holds one slot, so a second command waits for the running one instead of overlapping it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Every account from the last load, cash and bank alike; it is replaced on each load and
    /// filtered by FillAccountLists.
    /// </summary>
    private List<MoneyAccountOptionDto> _accounts = [];

    public IReadOnlyList<MoneyTransferKindOption> Kinds { get; }

    public MoneyTransferViewModel(IMoneyTransferApiClient api, PermissionContext permissions, LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // KindOption reads _loc, so _loc must be assigned before this list is built.
        Kinds =
        [
            KindOption(nameof(RetailPOS.Domain.Entities.MoneyTransferKind.CashDeposit)),
            KindOption(nameof(RetailPOS.Domain.Entities.MoneyTransferKind.CashWithdrawal)),
            KindOption(nameof(RetailPOS.Domain.Entities.MoneyTransferKind.ChequeWithdrawal)),
            KindOption(nameof(RetailPOS.Domain.Entities.MoneyTransferKind.BankTransfer)),
        ];
        // Sets the backing field, so OnSelectedKindChanged does not run before any accounts are
        // loaded; the refresh below fills the lists.
        _selectedKind = Kinds[0];
        _date = DateTime.Today;
        // The list opens on the current month.
        _listFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _listTo = DateTime.Today;
        // Not awaited; a failure is caught in RunAsync and shown in StatusMessage.
        _ = RefreshAsync();
    }

    /// <summary>
    /// For example, "CashDeposit" becomes "UI.MtCashDeposit". LoadCoreAsync uses the same key for
    /// each row's kind, so the form and the list show the same names.
    /// </summary>
    private static string KindKey(string kind) => "UI.Mt" + kind;

    private MoneyTransferKindOption KindOption(string kind) => new(kind, _loc[KindKey(kind)]);

    public ObservableCollection<MoneyAccountOptionDto> FromOptions { get; } = [];
    public ObservableCollection<MoneyAccountOptionDto> ToOptions { get; } = [];
    public ObservableCollection<MoneyTransferRow> Transfers { get; } = [];

    public bool IsEditing => EditingTransfer is not null;

    public bool IsNotEditing => EditingTransfer is null;

    /// <summary>
    /// Can be replaced. The default shows a Yes/No dialog and returns true only for Yes.
    /// </summary>
    public Func<string, bool> Confirm { get; set; } =
        text => AppDialog.Show(text, "Delete", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    // ---- entry form ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCheque), nameof(ReferenceLabel))]
    private MoneyTransferKindOption? _selectedKind;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FromBalanceText))]
    private MoneyAccountOptionDto? _fromAccount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToBalanceText))]
    private MoneyAccountOptionDto? _toAccount;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private DateTime _date;
    [ObservableProperty] private string? _reference;
    [ObservableProperty] private string? _notes;

    /// <summary>The reference box doubles as the cheque number for a cheque cashing.</summary>
    public bool IsCheque => SelectedKind!.Value == "ChequeWithdrawal";

    public string ReferenceLabel => _loc[IsCheque ? "UI.MtChequeNo" : "UI.MtReference"];

    public string FromBalanceText => FromAccount is null
        ? string.Empty : $"{_loc["Common.Balance"]}: {FromAccount.Balance:N2}";

    public string ToBalanceText => ToAccount is null
        ? string.Empty : $"{_loc["Common.Balance"]}: {ToAccount.Balance:N2}";

    // ---- list filter ----
    [ObservableProperty] private DateTime _listFrom;
    [ObservableProperty] private DateTime _listTo;

    [ObservableProperty] private MoneyTransferRow? _selectedTransfer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))]
    private MoneyTransferDto? _editingTransfer;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    partial void OnSelectedKindChanged(MoneyTransferKindOption? value)
    {
        FillAccountLists();
    }

    /// <summary>
    /// Fills both account lists for the chosen kind: a cash deposit goes from cash to
    /// a bank, a bank transfer from bank to bank, and the other kinds from a bank to cash.
    /// </summary>
    private void FillAccountLists()
    {
        // Keeps the current ids so that a kind change or a reload holds on to the same accounts
        // when they are still offered.
        int? keepFrom = FromAccount?.Id;
        int? keepTo = ToAccount?.Id;

        var banks = _accounts.Where(a => !a.IsCash).ToList();
        var cash = _accounts.Where(a => a.IsCash).ToList();
        (List<MoneyAccountOptionDto> fromList, List<MoneyAccountOptionDto> toList) = SelectedKind!.Value switch
        {
            "CashDeposit" => (cash, banks),
            "BankTransfer" => (banks, banks),
            _ => (banks, cash), // cheque cashing / cash withdrawal: bank -> cash
        };

        FromOptions.Clear();
        foreach (var option in fromList)
        {
            FromOptions.Add(option);
        }

        ToOptions.Clear();
        foreach (var option in toList)
        {
            ToOptions.Add(option);
        }

        // From keeps the earlier account if it is still offered, and otherwise takes the first
        // option.
        FromAccount = FromOptions.FirstOrDefault(a => a.Id == keepFrom) ?? FromOptions.FirstOrDefault();
        // To never equals From. With banks A and B and a bank transfer, From is A and To is B.
        // With only one bank, To is null, and Save then reports "Choose both accounts."
        ToAccount = ToOptions.FirstOrDefault(a => a.Id == keepTo && a.Id != FromAccount?.Id)
                    ?? ToOptions.FirstOrDefault(a => a.Id != FromAccount?.Id);
    }

    private async Task RunAsync(Func<Task> operation)
    {
        // SemaphoreSlim is not reentrant, so code running inside an operation must not call
        // RunAsync again.
        await _gate.WaitAsync();
        IsBusy = true;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    /// <summary>Reloads the accounts (with their balances) and the transfers in the list range.</summary>
    private async Task LoadCoreAsync()
    {
        // Without view permission nothing is fetched, and the cached accounts and the rows stay as
        // they are.
        if (!_permissions.CanView(PermissionModule.BankTransfer))
        {
            StatusMessage = "You don't have permission to view bank and cash transfers.";
            return;
        }

        _accounts = (await _api.GetMoneyAccountsAsync()).ToList();
        // Refills the options from the fresh account data, so the balance texts show the new
        // figures while the selections are kept by id.
        FillAccountLists();

        Transfers.Clear();
        // The range is read when the load runs, so the list covers the ListFrom and ListTo values
        // of that moment.
        foreach (var transfer in await _api.ListAsync(ListFrom, ListTo))
        {
            Transfers.Add(new MoneyTransferRow(transfer, _loc[KindKey(transfer.Kind)]));
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(LoadCoreAsync);

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Read once, so the permission check, the create-or-update choice and the id all refer to
        // the same transfer.
        var editing = EditingTransfer;
        if (editing is null && !_permissions.CanAdd(PermissionModule.BankTransfer))
        {
            StatusMessage = "You don't have permission to record bank and cash transfers.";
            return;
        }
        if (editing is not null && !_permissions.CanEdit(PermissionModule.BankTransfer))
        {
            StatusMessage = "You don't have permission to edit bank and cash transfers.";
            return;
        }

        if (FromAccount is null || ToAccount is null)
        {
            StatusMessage = "Choose both accounts.";
            return;
        }
        if (Amount <= 0)
        {
            StatusMessage = "The amount must be greater than zero.";
            return;
        }
        if (IsCheque && string.IsNullOrWhiteSpace(Reference))
        {
            StatusMessage = "Enter the cheque number.";
            return;
        }

        // The same DTO goes to CreateAsync and UpdateAsync; only the id argument tells them apart.
        var dto = new CreateMoneyTransferDto(
            SelectedKind!.Value, FromAccount.Id, ToAccount.Id, Amount, Date, Reference, Notes);
        var saved = editing is null
            ? await _api.CreateAsync(dto)
            : await _api.UpdateAsync(editing.Id, dto);

        // ClearForm leaves the kind and both accounts as they are. It resets only edit mode, the
        // amount, the reference, the notes and the date.
        ClearForm();
        // Calls LoadCoreAsync directly because this code already holds the gate; going through
        // RefreshAsync would wait on the gate forever.
        await LoadCoreAsync();
        // Set after the reload, so this message replaces anything written during the load.
        StatusMessage = $"{saved.TransferNo} saved: {saved.Amount:N2} from {saved.FromAccountName} to {saved.ToAccountName}.";
    });

    private void ClearForm()
    {
        EditingTransfer = null;
        Amount = 0;
        Reference = Notes = null;
        Date = DateTime.Today;
    }

    /// <summary>
    /// Loads a transfer into the entry form for editing. A voided transfer cannot be
    /// edited; it has to be deleted and recorded again.
    /// </summary>
    [RelayCommand]
    private void EditTransfer(MoneyTransferRow? row)
    {
        var transfer = row?.Transfer;
        if (transfer is null)
        {
            return;
        }

        // Stops before EditingTransfer is set, so the form stays in create mode.
        if (transfer.IsVoided)
        {
            StatusMessage = "This transfer was voided - delete it and record the right one.";
            return;
        }

        EditingTransfer = transfer;
        // Falls back to the first kind when the stored kind is not known. Assigning a kind that
        // equals the current one raises no change, so the explicit FillAccountLists call makes
        // sure the lists are filled either way.
        SelectedKind = Kinds.FirstOrDefault(k => k.Value == transfer.Kind) ?? Kinds[0];
        FillAccountLists();

        // If the stored account is not among the offered options, the selection made by
        // FillAccountLists stays.
        FromAccount = FromOptions.FirstOrDefault(a => a.Id == transfer.FromAccountId) ?? FromAccount;
        ToAccount = ToOptions.FirstOrDefault(a => a.Id == transfer.ToAccountId) ?? ToAccount;
        Amount = transfer.Amount;
        Date = transfer.Date;
        Reference = transfer.Reference;
        Notes = transfer.Notes;
        StatusMessage = "Editing " + transfer.TransferNo + " - change it and press Save changes.";
    }

    /// <summary>Leaves edit mode and clears the entry form.</summary>
    [RelayCommand]
    private void CancelEdit()
    {
        ClearForm();
        StatusMessage = null;
    }

    /// <summary>Deletes a transfer after asking for confirmation.</summary>
    [RelayCommand]
    private Task DeleteTransferAsync(MoneyTransferRow? row) => RunAsync(async () =>
    {
        var transfer = row?.Transfer;
        if (transfer is null)
        {
            return;
        }
        if (!_permissions.CanDelete(PermissionModule.BankTransfer))
        {
            StatusMessage = "You don't have permission to delete bank and cash transfers.";
            return;
        }
        // Runs while the gate is held and IsBusy is true, so other commands wait until the user
        // answers.
        if (!Confirm($"Delete {transfer.TransferNo} ({transfer.Amount:N2} from {transfer.FromAccountName} to {transfer.ToAccountName})? " +
                     "It is removed from Cash Book and Bank Book."))
        {
            return;
        }

        await _api.DeleteAsync(transfer.Id);
        // Leaving a deleted transfer in the form would make the next Save send an update for an id
        // that no longer exists.
        if (EditingTransfer?.Id == transfer.Id)
        {
            ClearForm();
        }

        // Reloads directly, for the same reason as in SaveAsync: the gate is already held.
        await LoadCoreAsync();
        StatusMessage = $"{transfer.TransferNo} deleted.";
    });
}
