using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

/// <summary>
/// General ledger screen. It can be used three ways:
///   - <see cref="LockToAccountGroupAsync"/> — a head account plus a picker of every
///     account directly under it.
///   - <see cref="LockToAccountAsync"/> — one account, picker hidden.
///   - unlocked (<see cref="LoadAsync"/> with <see cref="SelectedAccount"/> = null):
///     every ledger line in the date range.
///
/// The totals come from the <c>Summary</c> returned by
/// <see cref="IAccountingApiClient.GetLedgerAsync"/> rather than being re-derived here.
/// </summary>
public partial class LedgerViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Kept so the lock methods can await the account list before looking codes up in it.
    /// </summary>
    private readonly Task _initialLoadTask;

    public ObservableCollection<LedgerEntryDto> Entries { get; } = [];
    public ObservableCollection<AccountDto> AccountOptions { get; } = [];

    [ObservableProperty] private string screenTitle = "Ledger";
    [ObservableProperty] private bool accountPickerVisible = true;
    [ObservableProperty] private AccountDto? selectedAccount;
    [ObservableProperty] private DateTime? fromDate;
    [ObservableProperty] private DateTime? toDate;
    [ObservableProperty] private decimal totalDebit;
    [ObservableProperty] private decimal totalCredit;
    [ObservableProperty] private decimal netBalance;
    [ObservableProperty] private decimal openingBalance;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    public LedgerViewModel(IAccountingApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        _initialLoadTask = InitializeAsync();
    }

    /// <summary>Locks the screen to one account, hiding the picker. Waits for the
    /// constructor's account list load (<c>_initialLoadTask</c>) so the account can be
    /// looked up in <see cref="AccountOptions"/>.</summary>
    public async Task LockToAccountAsync(string accountCode, string title)
    {
        ScreenTitle = title;
        AccountPickerVisible = false;
        // Without this wait, the lookup could run against an empty list and silently select
        // nothing.
        await _initialLoadTask;
        SelectedAccount = AccountOptions.FirstOrDefault(a => a.Code == accountCode);
        await LoadAsync();
    }

    /// <summary>Locks the screen to a head account plus every account directly under it,
    /// shown in a picker. When the head has exactly one child, that child is selected.
    /// Also waits for the constructor's account list load — see <see cref="LockToAccountAsync"/>.</summary>
    public async Task LockToAccountGroupAsync(string headCode, string title)
    {
        ScreenTitle = title;
        await _initialLoadTask;
        var head = AccountOptions.FirstOrDefault(a => a.Code == headCode);
        // The head itself is included; a missing head leaves only rows matching null, so the list
        // is empty and SelectedAccount ends up null.
        var matching = AccountOptions.Where(a => a == head || (head is not null && a.ParentAccountId == head.Id)).ToList();

        // Replace the picker's options with just this group.
        AccountOptions.Clear();
        foreach (var account in matching)
            AccountOptions.Add(account);

        // A lone head, or an unknown head code leaving nothing, hides the picker.
        AccountPickerVisible = matching.Count > 1;
        // Exactly two means head plus one child, so the child is selected; otherwise the head is
        // selected.
        SelectedAccount = matching.Count == 2 ? matching.First(a => a != head) : head;
        await LoadAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            var accounts = await _api.GetAccountsAsync();
            AccountOptions.Clear();
            foreach (var account in accounts)
                AccountOptions.Add(account);
        }
        catch (Exception ex)
        {
            // On failure AccountOptions stays empty, so later lock calls select nothing.
            StatusMessage = $"Failed to load accounts: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // This screen checks the chart-of-accounts permission, not the general Accounting one the
        // journal screen uses.
        if (!_permissions.CanView(PermissionModule.AccChartOfAccounts))
        {
            StatusMessage = "You don't have permission to view this ledger.";
            return;
        }

        // Either date may be null, meaning an open-ended range; the check only runs when both are
        // set.
        if (FromDate.HasValue && ToDate.HasValue && FromDate.Value > ToDate.Value)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            Entries.Clear();
            return;
        }

        StatusMessage = null;
        IsBusy = true;
        try
        {
            // GetLedgerAsync returns the summary for exactly these filtered rows.
            var result = await _api.GetLedgerAsync(SelectedAccount?.Id, FromDate, ToDate);
            Entries.Clear();
            foreach (var entry in result.Entries)
                Entries.Add(entry);

            TotalDebit = result.Summary.TotalDebit;
            TotalCredit = result.Summary.TotalCredit;
            NetBalance = result.Summary.NetBalance;
            OpeningBalance = result.Summary.OpeningBalance;

            if (Entries.Count == 0)
                StatusMessage = "No ledger activity found for the selected account/date range.";
        }
        catch (Exception ex)
        {
            // All totals are zeroed with the rows so the summary never describes data no longer
            // shown.
            Entries.Clear();
            TotalDebit = 0;
            TotalCredit = 0;
            NetBalance = 0;
            OpeningBalance = 0;
            StatusMessage = $"Failed to load ledger: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
