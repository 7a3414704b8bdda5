using System.Collections.ObjectModel;
using System.Globalization;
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

    public ObservableCollection<AccountDto> Accounts { get; } = [];
    public ObservableCollection<AccountDto> ParentAccountOptions { get; } = [];
    public string[] AccountTypeOptions { get; } =
    [
        nameof(AccountType.Asset),
        nameof(AccountType.Liability),
        nameof(AccountType.Equity),
        nameof(AccountType.Income),
        nameof(AccountType.Expense)
    ];

    private List<AccountDto> _allAccounts = [];

    [ObservableProperty] private AccountDto? selectedAccount;
    [ObservableProperty] private int? editId;
    [ObservableProperty] private string code = string.Empty;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string selectedAccountType = nameof(AccountType.Expense);
    [ObservableProperty] private AccountDto? selectedParentAccount;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool isSystemAccount;
    [ObservableProperty] private string? statusMessage;

    /// <summary>True only when creating a NEW account of type Asset/Liability/Equity — an
    /// opening balance is meaningless on Income/Expense (those are period activity).</summary>
    public bool ShowOpeningBalance => !EditId.HasValue
        && SelectedAccountType is nameof(AccountType.Asset) or nameof(AccountType.Liability) or nameof(AccountType.Equity);

    /// <summary>Signed opening-balance amount; positive = debit-normal (Asset),
    /// negative = credit-normal (Liability/Equity).</summary>
    [ObservableProperty] private string openingBalanceText = string.Empty;
    [ObservableProperty] private DateTime openingDate = DateTime.Today;

    /// <summary>The account's CURRENT opening balance, loaded when an existing account is selected
    /// for editing (null = none booked yet — use the "Existing opening balance" fields below to
    /// record one). Refreshed after a successful <see cref="SetOpeningBalance"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowExistingOpening))]
    private decimal? bookedOpeningBalance;

    /// <summary>The "Existing opening balance" amount you type when EDITING an account — the
    /// genuine "Add opening balance" entry (signed: positive = debit-normal Asset, negative =
    /// credit-normal Liability/Equity). Deliberately a different field from the <see cref="OpeningBalanceText"/>
    /// create form.</summary>
    [ObservableProperty] private string existingOpeningText = string.Empty;
    [ObservableProperty] private DateTime existingOpeningDate = DateTime.Today;

    public bool ShowExistingOpening => EditId.HasValue && BookedOpeningBalance.HasValue;

    /// <summary>True only for a child account of chart-of-accounts code 1010 (Bank Account) — the
    /// "Default Bank Account" flag is only meaningful there.</summary>
    public bool CanBeDefaultBank => SelectedParentAccount?.Code == "1010";

    /// <summary>Bound from the XAML "Default Bank Account" checkbox — loaded from the existing flag
    /// when an account is selected for editing, and cleared when the parent is not 1010.</summary>
    [ObservableProperty] private bool isDefaultBank;

    /// <summary>
    /// Fetches the stored opening balance for the account being edited. Any failure hides the
    /// "existing opening" section by leaving BookedOpeningBalance null, without setting a status
    /// message.
    /// </summary>
    private async Task LoadOpeningAsync(int accountId)
    {
        try
        {
            var signed = await _api.GetOpeningBalanceAsync(accountId);
            // Only apply if the same account is still selected.
            if (EditId != accountId) return;
            BookedOpeningBalance = signed;
            // Null and zero both show as an empty box. The invariant "0.##" format round-trips
            // through the invariant parse in SetOpeningBalanceAsync, so 1500.50 shows as "1500.5".
            ExistingOpeningText = signed.HasValue && signed.Value != 0
                ? signed.Value.ToString("0.##", CultureInfo.InvariantCulture)
                : string.Empty;
        }
        catch
        {
            BookedOpeningBalance = null;
        }
    }

    [RelayCommand]
    private async Task SetOpeningBalanceAsync()
    {
        if (EditId is not { } id) return;
        if (!_permissions.CanEdit(PermissionModule.Accounts))
        {
            StatusMessage = "You don't have permission to edit accounts.";
            return;
        }
        var opening = 0m;
        // A blank box is not an error: it sends an opening of 0. Commas are stripped as thousands
        // separators, so "1,250.00" parses as 1250.00 and "12,5" as 125.
        if (!string.IsNullOrWhiteSpace(ExistingOpeningText)
            && !decimal.TryParse(ExistingOpeningText.Replace(",", string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out opening))
        {
            StatusMessage = "The opening balance must be a number.";
            return;
        }

        try
        {
            await _api.SetOpeningBalanceAsync(id, opening, ExistingOpeningDate);
            StatusMessage = $"Opening balance of {Name} set to {opening:N2} (the change is posted against Owner's Equity).";
            // Re-reads the server value so BookedOpeningBalance and the text box reflect what was
            // actually posted.
            await LoadOpeningAsync(id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not set the opening balance: {ex.Message}";
        }
    }

    public ChartOfAccountsViewModel(IAccountingApiClient api, PermissionContext permissions, LocalizationService loc)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // Keeps the count in the header in step with every Add and Clear done by LoadAsync.
        Accounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AccountsHeaderText));
        // Re-read the localised header text whenever the active language changes.
        WeakEvents.Language(_loc, this, vm => vm.OnPropertyChanged(nameof(AccountsHeaderText)));
        IsActive = true;
        // Not awaited. LoadAsync catches its own failures and reports them in StatusMessage.
        _ = LoadAsync();
    }

    public string AccountsHeaderText => string.Format(_loc["ChartOfAccounts.AccountsCount"], Accounts.Count);

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var accounts = await _api.GetAccountsAsync();
            _allAccounts = accounts;
            Accounts.Clear();
            foreach (var account in accounts) Accounts.Add(account);
            RefreshParentAccountOptions();

            // Track the default bank account so toggling it off again knows whether the current
            // account was the one holding it.
            var banks = await _api.GetBankAccountsAsync();
            // Null when no bank account is flagged. SaveAsync compares against this to decide
            // whether to clear the flag.
            _defaultBankId = banks.FirstOrDefault(b => b.IsDefault)?.Id;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load chart of accounts: {ex.Message}";
        }
    }

    /// <summary>The account currently holding the default-bank flag (null when none is flagged) —
    /// so switching the checkbox off knows whether THIS account is the one that needs to clear.</summary>
    private int? _defaultBankId;

    private void RefreshParentAccountOptions()
    {
        ParentAccountOptions.Clear();
        // Leaves the account being edited out of the list so it cannot be picked as its own
        // parent. OnEditIdChanged re-runs this whenever EditId changes.
        foreach (var account in _allAccounts.Where(a => a.Id != EditId))
        {
            ParentAccountOptions.Add(account);
        }
    }

    [RelayCommand]
    private void New() => ClearForm();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checked before permissions, so system accounts are refused even for users who may edit.
        if (IsSystemAccount)
        {
            StatusMessage = "System accounts cannot be edited.";
            return;
        }

        // A new account needs Add permission, and an existing one needs Edit permission.
        if (EditId is null ? !_permissions.CanAdd(PermissionModule.Accounts) : !_permissions.CanEdit(PermissionModule.Accounts))
        {
            StatusMessage = $"You don't have permission to {(EditId is null ? "add" : "edit")} accounts.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Name))
        {
            StatusMessage = "Code and Name are required.";
            return;
        }

        // Children of 1010 are bank or wallet accounts and must be Assets.
        // OnSelectedParentAccountChanged already forces Asset, but the type can be changed
        // afterwards.
        if (CanBeDefaultBank && SelectedAccountType != nameof(AccountType.Asset))
        {
            StatusMessage = "A bank or wallet account under Bank Account (1010) must be an Asset account.";
            return;
        }

        var opening = 0m;
        // The create-form opening is only read for new Asset, Liability or Equity accounts. In
        // every other case 0 is sent, whatever the box holds.
        if (ShowOpeningBalance && !string.IsNullOrWhiteSpace(OpeningBalanceText)
            && !decimal.TryParse(OpeningBalanceText.Replace(",", string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out opening))
        {
            StatusMessage = "The opening balance must be a number.";
            return;
        }

        var dto = new CreateAccountDto(Code, Name, SelectedAccountType, SelectedParentAccount?.Id, IsActive,
            ShowOpeningBalance ? opening : 0m, OpeningDate);

        try
        {
            int savedId;
            if (EditId is { } id)
            {
                await _api.UpdateAccountAsync(id, dto);
                savedId = id;
            }
            else
            {
                savedId = await _api.CreateAccountAsync(dto);
            }

            // Only an active child of 1010 may hold the default-bank flag.
            if (CanBeDefaultBank && IsDefaultBank && IsActive)
                await _api.SetDefaultBankAccountAsync(savedId);
            else if (_defaultBankId == savedId)
                await _api.SetDefaultBankAccountAsync(null);

            StatusMessage = "Saved successfully.";
            // Clearing SelectedParentAccount here also triggers OnSelectedParentAccountChanged,
            // which resets IsDefaultBank. LoadAsync then refreshes _defaultBankId.
            ClearForm();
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
        if (EditId is null) return;
        if (IsSystemAccount)
        {
            StatusMessage = "System accounts cannot be deactivated.";
            return;
        }

        if (!_permissions.CanDelete(PermissionModule.Accounts))
        {
            StatusMessage = "You don't have permission to deactivate accounts.";
            return;
        }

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
        SelectedAccountType = nameof(AccountType.Expense);
        SelectedParentAccount = null;
        IsActive = true;
        IsSystemAccount = false;
        SelectedAccount = null;
        StatusMessage = null;
        OpeningBalanceText = string.Empty;
        OpeningDate = DateTime.Today;
        BookedOpeningBalance = null;
        ExistingOpeningText = string.Empty;
        ExistingOpeningDate = DateTime.Today;
    }

    partial void OnSelectedAccountChanged(AccountDto? value)
    {
        if (value is null)
        {
            ClearForm();
            return;
        }

        // EditId is set first so the parent options drop this account. A new value also hides the
        // create-only opening fields.
        EditId = value.Id;
        Code = value.Code;
        Name = value.Name;
        SelectedAccountType = value.AccountType;
        // The parent is looked up in Accounts, not ParentAccountOptions. Setting it may force the
        // type to Asset when the parent is 1010.
        SelectedParentAccount = value.ParentAccountId is null
            ? null
            : Accounts.FirstOrDefault(a => a.Id == value.ParentAccountId.Value);
        IsActive = value.IsActive;
        IsSystemAccount = value.IsSystemAccount;
        // Must come after SelectedParentAccount, because the parent-change handler clears
        // IsDefaultBank for non-1010 parents and would wipe the loaded flag.
        IsDefaultBank = value.Id == _defaultBankId;
        // Hides the previous account's booked balance until LoadOpeningAsync answers for this one.
        BookedOpeningBalance = null;
        _ = LoadOpeningAsync(value.Id);

        StatusMessage = value.IsSystemAccount
            ? "This is a system account used by other modules' postings — it cannot be edited or deactivated."
            : null;
    }

    partial void OnEditIdChanged(int? value)
    {
        RefreshParentAccountOptions();
        OnPropertyChanged(nameof(ShowOpeningBalance));
        OnPropertyChanged(nameof(ShowExistingOpening));
    }

    partial void OnSelectedAccountTypeChanged(string value) => OnPropertyChanged(nameof(ShowOpeningBalance));

    partial void OnSelectedParentAccountChanged(AccountDto? value)
    {
        OnPropertyChanged(nameof(CanBeDefaultBank));
        // Keeps the type consistent with the Asset rule that SaveAsync enforces for children of
        // 1010.
        if (value?.Code == "1010") SelectedAccountType = nameof(AccountType.Asset);
        // Parenting this account under anything other than 1010 clears the default-bank flag, since
        // it's only meaningful for bank/wallet accounts.
        if (value?.Code != "1010") IsDefaultBank = false;
    }
}
