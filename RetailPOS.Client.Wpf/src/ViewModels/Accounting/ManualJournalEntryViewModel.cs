/*
 * Drives a form that posts, edits and deletes manual journal entries through the accounting API
 * client. The constructor starts loading active accounts and recent manual entries without
 * awaiting them, and seeds two blank lines. Each line view model's PropertyChanged re-announces
 * the debit, credit and difference footer. PostAsync checks permission, description, the rules for
 * each line and the balance before asking Confirm. It then creates or updates depending on
 * EditingEntry, clears the form and reloads the recent list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

public partial class ManualJournalEntryViewModel : ObservableObject
{
    private readonly IAccountingApiClient _api;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private DateTime entryDate;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string? referenceNo;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>When non-null, the form is editing this manual journal entry (and saving updates it) rather
    /// than posting a new one.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))] private JournalEntryResultDto? editingEntry;

    public bool IsEditing => EditingEntry is not null;
    public bool IsNotEditing => EditingEntry is null;

    public ObservableCollection<AccountDto> AccountOptions { get; } = new();
    public ObservableCollection<ManualJournalLineViewModel> Lines { get; } = new();
    public ObservableCollection<JournalEntryResultDto> RecentEntries { get; } = new();

    public decimal TotalDebit => Lines.Sum(l => l.DebitAmount);
    public decimal TotalCredit => Lines.Sum(l => l.CreditAmount);
    /// <summary>
    /// Positive when debits exceed credits: 150 debit and 100 credit give 50.
    /// </summary>
    public decimal Difference => TotalDebit - TotalCredit;

    /// <summary>Replaceable yes/no prompt.</summary>
    public Func<string, bool> Confirm { get; set; } = text =>
        AppDialog.Show(text, "Journal Entry", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    public ManualJournalEntryViewModel(IAccountingApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        EntryDate = DateTime.Now;
        // Not awaited, so the constructor returns before accounts arrive; any load failure is
        // reported through StatusMessage by InitializeAsync's own catch.
        _ = InitializeAsync();
        // Two blank lines because posting needs at least two filled lines.
        AddLine();
        AddLine();
    }

    private async Task InitializeAsync()
    {
        try
        {
            var accounts = await _api.GetAccountsAsync();
            // Clearing first keeps a repeated load from duplicating options.
            AccountOptions.Clear();
            foreach (var a in accounts.Where(a => a.IsActive))
                AccountOptions.Add(a);

            // A failure here is also reported under the "Failed to load accounts" message.
            await LoadRecentAsync();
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
        // Any change on a line re-raises all three totals, so the footer follows typing.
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
        // Removing a line raises nothing from the line itself, so the totals are re-announced
        // here.
        Lines.Remove(line);
        OnPropertyChanged(nameof(TotalDebit));
        OnPropertyChanged(nameof(TotalCredit));
        OnPropertyChanged(nameof(Difference));
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        // The snapshot keeps the permission check, the confirm text and the create-or-update
        // choice on the same mode for the whole call.
        var editing = EditingEntry;
        // New entries need add permission; edits need edit permission.
        if (editing is null && !_permissions.CanAdd(PermissionModule.JournalAdjustments))
        {
            StatusMessage = "You don't have permission to post journal entries.";
            return;
        }
        if (editing is not null && !_permissions.CanEdit(PermissionModule.JournalAdjustments))
        {
            StatusMessage = "You don't have permission to edit journal entries.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Description))
        {
            StatusMessage = "A description is required.";
            return;
        }

        var filled = new List<ManualJournalLineViewModel>();
        foreach (var l in Lines)
        {
            // A line with an account but zero debit and credit passes every check below yet is
            // left out of filled, so blank rows never reach the API.
            var hasAmount = l.DebitAmount != 0m || l.CreditAmount != 0m;
            if (l.Account is null)
            {
                // Lines without an account are skipped as blank only when both amounts are zero.
                if (hasAmount) { StatusMessage = "Every line with an amount must have an account selected."; return; }
                continue;
            }
            if (l.DebitAmount < 0m || l.CreditAmount < 0m)
            {
                StatusMessage = "Debit and credit amounts cannot be negative.";
                return;
            }
            // Each line must be one-sided: debit 100 with credit 0 is accepted, 100 with 20 is
            // rejected.
            if (l.DebitAmount > 0m && l.CreditAmount > 0m)
            {
                StatusMessage = "A single line cannot have both a debit and a credit amount — use separate lines.";
                return;
            }
            if (hasAmount) filled.Add(l);
        }

        // A single debit line of 100 fails here even before balancing.
        if (filled.Count < 2)
        {
            StatusMessage = "At least two lines with an account and an amount are required.";
            return;
        }

        var debit = filled.Sum(l => l.DebitAmount);
        var credit = filled.Sum(l => l.CreditAmount);
        // Exact decimal comparison: debits of 100 against credits of 60 and 40 sum to 100 each and
        // pass.
        if (debit != credit)
        {
            StatusMessage = $"This entry doesn't balance — Debit {debit:N2} vs Credit {credit:N2}.";
            return;
        }

        // Debit equals credit at this point, so the debit sum serves as the entry amount.
        var confirmText = editing is null
            ? $"Post this journal entry dated {EntryDate:d} for {Converters.CurrencyDisplay.Symbol} {debit:N2}?\n\n{Description}"
            : $"Save the changes to {editing.VoucherNo} ({Converters.CurrencyDisplay.Symbol} {debit:N2})?\n\n{Description}";
        if (!Confirm(confirmText)) return;

        IsBusy = true;
        try
        {
            // Filled holds only lines whose Account is set, which is what the null-forgiving
            // Account! relies on.
            var dto = new CreateManualJournalEntryDto(EntryDate, Description, ReferenceNo, filled
                .Select(l => new JournalEntryLineInputDto(l.Account!.Id, l.DebitAmount, l.CreditAmount)).ToList());

            if (editing is null)
            {
                await _api.PostManualJournalEntryAsync(dto);
                StatusMessage = "Journal entry posted.";
            }
            else
            {
                await _api.UpdateManualJournalEntryAsync(editing.Id, dto);
                StatusMessage = $"{editing.VoucherNo} saved.";
            }
            // ClearForm also drops EditingEntry, so the next save posts a new entry.
            ClearForm();
            await LoadRecentAsync();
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

    /// <summary>Recomputes the Debit/Credit/Difference footer over the current lines.</summary>
    private void RefreshTotals()
    {
        OnPropertyChanged(nameof(TotalDebit));
        OnPropertyChanged(nameof(TotalCredit));
        OnPropertyChanged(nameof(Difference));
    }

    private void ClearForm()
    {
        EditingEntry = null;
        Description = string.Empty;
        ReferenceNo = null;
        EntryDate = DateTime.Now;
        Lines.Clear();
        AddLine();
        AddLine();
    }

    private async Task LoadRecentAsync()
    {
        // Covers the last 60 days through today, keeps only manual entries and lists them newest
        // first, with the higher Id first on equal dates.
        var entries = await _api.GetJournalEntriesAsync(DateTime.Today.AddDays(-60), DateTime.Today);
        RecentEntries.Clear();
        foreach (var e in entries.Where(e => e.IsManual).OrderByDescending(e => e.EntryDate).ThenByDescending(e => e.Id))
            RecentEntries.Add(e);
    }

    [RelayCommand]
    private void EditEntry(JournalEntryResultDto? entry)
    {
        // Entries not marked manual cannot be loaded into the form.
        if (entry is null || !entry.IsManual) return;

        EditingEntry = entry;
        EntryDate = entry.EntryDate;
        Description = entry.Description ?? string.Empty;
        ReferenceNo = entry.ReferenceNo;

        Lines.Clear();
        foreach (var l in entry.Lines)
        {
            // Accounts are matched by Id among loaded active accounts; with no match Account stays
            // null, and PostAsync then rejects the line if it carries an amount.
            var line = new ManualJournalLineViewModel(AccountOptions)
            {
                Account = AccountOptions.FirstOrDefault(a => a.Id == l.AccountId),
                DebitAmount = l.DebitAmount,
                CreditAmount = l.CreditAmount,
            };
            // Same footer refresh as lines made by AddLine.
            line.PropertyChanged += (_, _) => RefreshTotals();
            Lines.Add(line);
        }
        // Lines.Clear raises no line events, so the footer is refreshed once after loading.
        RefreshTotals();
        StatusMessage = $"Editing {entry.VoucherNo} - change it and press Save changes.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        ClearForm();
        // Set after ClearForm so no stale message remains after cancelling.
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task DeleteEntryAsync(JournalEntryResultDto? entry)
    {
        if (entry is null || !entry.IsManual) return;
        // Delete needs its own permission, checked before the prompt.
        if (!_permissions.CanDelete(PermissionModule.JournalAdjustments))
        {
            StatusMessage = "You don't have permission to delete journal entries.";
            return;
        }

        if (!Confirm($"Delete journal entry {entry.VoucherNo} dated {entry.EntryDate:d} ({entry.TotalDebit:N2})? It is removed from the books."))
            return;

        IsBusy = true;
        try
        {
            await _api.DeleteManualJournalEntryAsync(entry.Id);
            // Clears the form only when the deleted entry is the one being edited, so a later save
            // cannot target the removed entry.
            if (EditingEntry?.Id == entry.Id) ClearForm();
            StatusMessage = $"{entry.VoucherNo} deleted.";
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
