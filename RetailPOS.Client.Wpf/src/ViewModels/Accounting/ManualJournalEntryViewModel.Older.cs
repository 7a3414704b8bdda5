/*
 * Builds one manual journal entry from editable lines and posts it to the accounting API. Active
 * accounts load in the background into a shared option list, and every line is created with that
 * collection. Any change on a line re-raises the debit, credit and difference totals so bound
 * views recompute their sums. Posting runs a fixed chain of checks: permission, description,
 * per-line rules, at least two usable lines, then balance. After the user confirms, it sends only
 * the usable lines and resets the form to two empty lines.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

public partial class ManualJournalEntryViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly PermissionContext _permissions;

    public ObservableCollection<AccountDto> AccountOptions { get; } = new();
    public ObservableCollection<ManualJournalLineViewModel> Lines { get; } = new();

    [ObservableProperty] private DateTime entryDate;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string? referenceNo;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ManualJournalEntryViewModel(IAccountingApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // InitializeAsync is started but not awaited, so construction continues at once; its own
        // catch turns a load failure into StatusMessage instead of an unobserved exception.
        EntryDate = DateTime.Now;
        _ = InitializeAsync();

        // Two empty lines to start, the fewest a postable entry can have.
        AddLine();
        AddLine();
    }

    /// <summary>
    /// Total of every line's debit amount.
    /// </summary>
    public decimal TotalDebit => Lines.Sum(l => l.DebitAmount);

    /// <summary>
    /// Total of every line's credit amount.
    /// </summary>
    public decimal TotalCredit => Lines.Sum(l => l.CreditAmount);

    /// <summary>
    /// Debit total minus credit total. A balanced entry is 0.
    /// </summary>
    public decimal Difference => TotalDebit - TotalCredit;

    private async Task InitializeAsync()
    {
        try
        {
            var accounts = await _api.GetAccountsAsync();
            AccountOptions.Clear();
            // Inactive accounts are dropped here, so they can never be chosen on a line.
            foreach (var a in accounts.Where(a => a.IsActive))
                AccountOptions.Add(a);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load accounts: {ex.Message}";
        }
    }

    [RelayCommand]
    private void AddLine()
    {
        var line = new ManualJournalLineViewModel(AccountOptions);
        // A line's property change does not reach this view model by itself; this handler forwards
        // every change so the computed totals refresh.
        line.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
            OnPropertyChanged(nameof(Difference));
        };
        Lines.Add(line);
    }

    [RelayCommand]
    private void RemoveLine(ManualJournalLineViewModel line)
    {
        // Removal raises no line event, so the totals are notified by hand.
        Lines.Remove(line);
        OnPropertyChanged(nameof(TotalDebit));
        OnPropertyChanged(nameof(TotalCredit));
        OnPropertyChanged(nameof(Difference));
    }

    /// <summary>
    /// Validates locally first, then posts.
    /// </summary>
    [RelayCommand]
    private async Task PostAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.JournalEntries))
        {
            StatusMessage = "You don't have permission to post journal entries.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            StatusMessage = "A description is required.";
            return;
        }

        // Only lines with an account and a nonzero amount are sent; a line with an account but
        // both amounts zero passes the checks and is left out.
        var usable = new List<ManualJournalLineViewModel>();
        foreach (var line in Lines)
        {
            // Example: debit 0 and credit 0 with no account is a placeholder that is skipped,
            // while debit 50 with no account stops the post.
            var hasAmount = line.DebitAmount != 0 || line.CreditAmount != 0;
            if (line.Account is null)
            {
                if (hasAmount)
                {
                    StatusMessage = "Every line with an amount must have an account selected.";
                    return;
                }
                continue; // Fully empty placeholder row — skip it.
            }

            if (line.DebitAmount < 0 || line.CreditAmount < 0)
            {
                StatusMessage = "Debit and credit amounts cannot be negative.";
                return;
            }
            // Example: debit 100 and credit 20 on one line is rejected rather than netted to 80.
            if (line.DebitAmount > 0 && line.CreditAmount > 0)
            {
                StatusMessage = "A single line cannot have both a debit and a credit amount — use separate lines.";
                return;
            }
            if (hasAmount) usable.Add(line);
        }

        if (usable.Count < 2)
        {
            StatusMessage = "At least two lines with an account and an amount are required.";
            return;
        }

        var debit = usable.Sum(l => l.DebitAmount);
        var credit = usable.Sum(l => l.CreditAmount);
        // Example: debit 100 against credits 60 and 40 balances; debit 100 against credit 90 stops
        // here.
        if (debit != credit)
        {
            StatusMessage = $"This entry doesn't balance — Debit {debit:N2} vs Credit {credit:N2}.";
            return;
        }

        // Since debits equal credits at this point, the debit total is shown as the entry amount.
        var confirm = AppDialog.Show(
            $"Post this journal entry dated {EntryDate:d} for {CurrencyDisplay.Symbol} {debit:N2}?\n\n{Description}",
            "Post Journal Entry", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            // Account is non-null for every usable line because the loop skipped or rejected lines
            // without one.
            var dto = new CreateManualJournalEntryDto(
                EntryDate,
                Description,
                ReferenceNo,
                usable.Select(l => new JournalEntryLineInputDto(l.Account!.Id, l.DebitAmount, l.CreditAmount)).ToList());
            await _api.PostManualJournalEntryAsync(dto);

            StatusMessage = "Journal entry posted.";
            Description = string.Empty;
            ReferenceNo = null;
            // Clearing drops the old lines, and two fresh ones restore the starting state for the
            // next entry.
            Lines.Clear();
            AddLine();
            AddLine();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Post failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
