/*
 * Backs a chart-of-accounts screen. It loads accounts and the current default bank from the
 * accounting API, fills an edit form when an account is selected, and creates, updates or
 * deactivates accounts through the same API. Generated change handlers chain together: selecting
 * an account sets EditId, which rebuilds the parent list without that account and re-evaluates the
 * opening-balance flag. Choosing parent 1010 forces the type to Asset, and any other parent clears
 * the default-bank toggle. A successful save or deactivate clears the form and reloads everything;
 * LoadAsync is the only place that refreshes _allAccounts, Accounts and _defaultBankId.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

public partial class ChartOfAccountsViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public ObservableCollection<AccountDto> Accounts { get; } = new();
    /// <summary>Every account (active or not) offered as a parent group — the account
    /// being edited is excluded so it can never be its own parent.</summary>
    public ObservableCollection<AccountDto> ParentAccountOptions { get; } = new();
    public string[] AccountTypeOptions { get; } = ["Asset", "Liability", "Equity", "Income", "Expense"];

    /// <summary>
    /// Snapshot from the last load, used to rebuild ParentAccountOptions without calling the API
    /// again.
    /// </summary>
    private List<AccountDto> _allAccounts = new();

    [ObservableProperty] private AccountDto? selectedAccount;

    // Form fields
    [ObservableProperty] private int? editId;
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string selectedAccountType = "Expense";
    [ObservableProperty] private AccountDto? selectedParentAccount;
    [ObservableProperty] private bool isActive;
    [ObservableProperty] private bool isSystemAccount;
    [ObservableProperty] private string? statusMessage;

    // ── Default Cash/Bank ────────────────────────────────────────────────
    [ObservableProperty] private bool isDefaultBank;
    /// <summary>
    /// Id of the bank account flagged IsDefault at the last load, or null if none is. SaveAsync
    /// compares against it to decide whether the default must be cleared.
    /// </summary>
    private int? _defaultBankId;
    /// <summary>
    /// The localized text is used as a format string with the current account count as argument
    /// zero.
    /// </summary>
    public string AccountsHeaderText => string.Format(_loc["ChartOfAccounts.AccountsCount"], Accounts.Count);

    /// <summary>Opening balance only makes sense for balance-sheet accounts (Asset/
    /// Liability/Equity) and a brand-new account — revealed when the form is adding one.</summary>
    public bool ShowOpeningBalance => !EditId.HasValue && SelectedAccountType is "Asset" or "Liability" or "Equity";
    public bool CanBeDefaultBank => SelectedParentAccount?.Code == "1010";

    [ObservableProperty] private string openingBalanceText = string.Empty;
    [ObservableProperty] private DateTime openingDate = DateTime.Today;

    public ChartOfAccountsViewModel(
        IAccountingApiClient api,
        PermissionContext permissions,
        LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // Clear and each Add raise CollectionChanged, so the header count is re-announced once per
        // item during a reload.
        Accounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AccountsHeaderText));
        // The callback is static and receives the view model as an argument, so the lambda
        // captures nothing.
        Services.WeakEvents.Language<ChartOfAccountsViewModel>(_loc, this, static vm => vm.OnPropertyChanged(nameof(AccountsHeaderText)));
        // Starts new forms as active; the backing field would otherwise default to false.
        IsActive = true;
        // Load runs fire-and-forget; its failures surface only through StatusMessage because
        // LoadAsync catches them.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var accounts = await _api.GetAccountsAsync();
            _allAccounts = accounts;
            Accounts.Clear();
            foreach (var a in accounts) Accounts.Add(a);
            RefreshParentAccountOptions();

            // Which bank account (if any) is the default — needed to keep the
            // form's own toggle accurate when switching between accounts.
            var bankOptions = await _api.GetBankAccountsAsync();
            _defaultBankId = bankOptions.FirstOrDefault(b => b.IsDefault)?.Id;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load chart of accounts: {ex.Message}";
        }
    }

    /// <summary>Every account except the one being edited can be a parent — recomputed
    /// whenever the list or the account being edited changes.</summary>
    private void RefreshParentAccountOptions()
    {
        ParentAccountOptions.Clear();
        // With EditId null nothing is excluded. When editing account 7, account 7 is left out so
        // it cannot be chosen as its own parent.
        foreach (var a in _allAccounts.Where(a => a.Id != EditId))
            ParentAccountOptions.Add(a);
    }

    partial void OnSelectedAccountChanged(AccountDto? value)
    {
        if (value is null) { ClearForm(); return; }
        // EditId is set first so the parent list is rebuilt before SelectedParentAccount is looked
        // up.
        EditId = value.Id;
        Code = value.Code;
        Name = value.Name;
        SelectedAccountType = value.AccountType;
        // The parent is found in Accounts, which holds the same instances as ParentAccountOptions,
        // so the combo box selection can match it.
        SelectedParentAccount = value.ParentAccountId.HasValue
            ? Accounts.FirstOrDefault(a => a.Id == value.ParentAccountId.Value)
            : null;
        IsActive = value.IsActive;
        IsSystemAccount = value.IsSystemAccount;
        // Set after the parent because the parent handler resets IsDefaultBank when the parent is
        // not 1010.
        IsDefaultBank = value.Id == _defaultBankId;
        if (value.IsSystemAccount)
            StatusMessage = "This is a system account used by other modules' postings — it cannot be edited or deactivated.";
        else
            StatusMessage = null;
    }

    partial void OnEditIdChanged(int? value)
    {
        RefreshParentAccountOptions();
        OnPropertyChanged(nameof(ShowOpeningBalance));
    }

    partial void OnSelectedAccountTypeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowOpeningBalance));
    }

    partial void OnSelectedParentAccountChanged(AccountDto? value)
    {
        OnPropertyChanged(nameof(CanBeDefaultBank));
        // A bank or wallet under 1010 must be an Asset account; SaveAsync also rejects any other
        // type.
        if (value?.Code == "1010") SelectedAccountType = "Asset";
        if (value?.Code != "1010") IsDefaultBank = false;
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsSystemAccount) { StatusMessage = "System accounts cannot be edited."; return; }
        // Whether the edit or the add permission applies depends on whether an existing account is
        // loaded.
        if (!(EditId.HasValue ? _permissions.CanEdit(PermissionModule.COA) : _permissions.CanAdd(PermissionModule.COA)))
        { StatusMessage = $"You don't have permission to {(EditId.HasValue ? "edit" : "add")} accounts."; return; }
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name))
        { StatusMessage = "Code and Name are required."; return; }

        // A bank/wallet (a child of the system "Bank Account" group, recognized
        // by its parent) is always an Asset account.
        if (CanBeDefaultBank && SelectedAccountType != "Asset")
        { StatusMessage = "A bank or wallet account under Bank Account (1010) must be an Asset account."; return; }

        decimal openingBalance = default;
        // The field is optional. Commas are stripped and parsed with invariant culture, so
        // "1,250.50" becomes 1250.50, and blank text leaves the balance at 0.
        if (ShowOpeningBalance && !string.IsNullOrWhiteSpace(OpeningBalanceText) &&
            !decimal.TryParse(OpeningBalanceText.Replace(",", "").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out openingBalance))
        { StatusMessage = "The opening balance must be a number."; return; }

        // When the opening-balance section is hidden, 0 is sent even if text remains in the field.
        var dto = new CreateAccountDto(Code, Name, SelectedAccountType, SelectedParentAccount?.Id, IsActive,
            ShowOpeningBalance ? openingBalance : 0,
            OpeningDate);

        try
        {
            // Starts as the edited id; on create it is replaced by the id the API returns.
            var savedId = EditId ?? 0;
            if (EditId.HasValue)
                await _api.UpdateAccountAsync(EditId.Value, dto);
            else
                savedId = await _api.CreateAccountAsync(dto);

            // Keep "which bank is default" consistent with this save: if this account is
            // being made (or is already) the default and is still active, it wins;
            // otherwise, if it WAS the default and just stopped being one, nothing is.
            if (CanBeDefaultBank && IsDefaultBank && IsActive)
                await _api.SetDefaultBankAccountAsync(savedId);
            else if (savedId == _defaultBankId)
                await _api.SetDefaultBankAccountAsync(null);

            StatusMessage = "Saved successfully.";
            ClearForm();
            // Reloads so _defaultBankId and the list reflect what the server now holds.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Nothing is loaded in the form, so the command does nothing.
        if (EditId is null) return;
        if (IsSystemAccount) { StatusMessage = "System accounts cannot be deactivated."; return; }
        if (!_permissions.CanDelete(PermissionModule.COA)) { StatusMessage = "You don't have permission to deactivate accounts."; return; }
        try
        {
            await _api.DeactivateAccountAsync(EditId.Value);
            StatusMessage = "Deactivated.";
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Deactivate failed: {ex.Message}";
        }
    }

    private void ClearForm()
    {
        EditId = null;
        Code = string.Empty;
        Name = string.Empty;
        SelectedAccountType = "Expense";
        // Clearing the parent runs its change handler, which resets IsDefaultBank when the parent
        // actually changed.
        SelectedParentAccount = null;
        IsActive = true;
        IsSystemAccount = false;
        // If an account was selected, its change handler calls ClearForm again. The fields are
        // already reset and SelectedAccount is already null, so the second pass raises no further
        // change and ends there.
        SelectedAccount = null;
        StatusMessage = null;
        OpeningBalanceText = string.Empty;
        OpeningDate = DateTime.Today;
    }
}
