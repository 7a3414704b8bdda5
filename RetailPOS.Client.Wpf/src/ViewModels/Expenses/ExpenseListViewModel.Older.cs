/*
 * Backs an expense entry form and a list of recent expenses. Categories and recent rows load at
 * construction, Save creates an expense and reloads the list, and Delete removes one after
 * confirmation. Every load, save and delete runs through RunExclusiveAsync, which holds the
 * single-slot _dbGate, so the constructor's fire-and-forget load cannot interleave with user
 * commands. Bank accounts load lazily, under the same gate, the first time a payment mode that
 * needs one is picked.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Expenses;

public partial class ExpenseListViewModel : ObservableObject
{
    private readonly IExpenseApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly IAccountingApiClient? _accountingApi;
    /// <summary>
    /// Set only after a successful bank load, so it stays false after a failure and a later bank
    /// payment mode retries.
    /// </summary>
    private bool _bankAccountsLoaded;
    public BankAccountChoice BankChoice { get; } = new();
    public ObservableCollection<ExpenseListItemDto> Expenses { get; } = new();
    public ObservableCollection<ExpenseCategoryDto> CategoryOptions { get; } = new();

    [ObservableProperty] private System.DateTime expenseDate = System.DateTime.Today;
    [ObservableProperty] private ExpenseCategoryDto? selectedCategory;
    [ObservableProperty] private string expenseType = "General Expense";
    [ObservableProperty] private string paidTo = string.Empty;
    [ObservableProperty] private string? description;
    [ObservableProperty] private decimal amount;
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ExpenseListViewModel(IExpenseApiClient api, PermissionContext permissions, LocalizationService loc,
        IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // Keeps the count in the header in step with every add, remove or clear of the list.
        Expenses.CollectionChanged += (_, _) => OnPropertyChanged(nameof(RecentExpensesHeaderText));
        WeakEvents.Language(_loc, this, static vm => vm.OnPropertyChanged(nameof(RecentExpensesHeaderText)));
        // Not awaited; the gate makes later commands wait until categories and rows have loaded.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _dbGate.WaitAsync();
        try
        {
            // Rechecked inside the gate, so two quick mode changes that both saw the flag false
            // load the accounts only once.
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // Reapplied after loading so the picker matches the payment mode current now, which
            // may have changed while this call waited.
            BankChoice.SetMode(PaymentMode);
        }
        catch { /* silent — banks are supplementary */ }
        finally { _dbGate.Release(); }
    }

    // ONE operation at a time. Without this the constructor's load would
    // race LoadCommand/Save.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// The localized template gets the current row count; for example, 12 rows fills its first
    /// placeholder with 12.
    /// </summary>
    public string RecentExpensesHeaderText
        => string.Format(_loc["Expenses.RecentExpensesCount"], Expenses.Count);

    private async Task InitializeAsync()
    {
        var cats = await _api.GetCategoriesAsync();
        CategoryOptions.Clear();
        foreach (var c in cats) CategoryOptions.Add(c);
        // Null when no categories come back, which makes Save report the required-field message.
        SelectedCategory = CategoryOptions.FirstOrDefault();

        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var rows = await _api.GetRecentAsync(50);
        Expenses.Clear();
        foreach (var r in rows) Expenses.Add(r);
    }

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        // CREATE permission gate.
        if (!_permissions.CanAdd(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to add Expenses.";
            return;
        }

        // Amount must be above zero, so 0 or -5 is rejected before any request is sent.
        if (SelectedCategory is null || string.IsNullOrWhiteSpace(PaidTo) || Amount <= 0)
        {
            StatusMessage = "Category, Paid To, and a positive Amount are required.";
            return;
        }

        IsBusy = true;
        try
        {
            var dto = new UpsertExpenseDto(
                ExpenseDate, ExpenseType, SelectedCategory.Id,
                PaidTo, Description, Amount, PaymentMode, null,
                BankChoice.IdFor(PaymentMode));
            await _api.CreateAsync(dto);
            StatusMessage = "Expense saved.";

            // Only the per-expense fields are cleared; date, type, category and payment mode carry
            // over to the next entry.
            PaidTo = string.Empty;
            Description = null;
            Amount = 0;

            // Calls LoadCoreAsync rather than LoadAsync because this already holds the gate;
            // SemaphoreSlim is not reentrant, so taking it again would wait forever.
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task DeleteAsync(ExpenseListItemDto expense) => RunExclusiveAsync(() => DeleteCoreAsync(expense));

    private async Task DeleteCoreAsync(ExpenseListItemDto expense)
    {
        // DELETE permission gate — see SaveAsync.
        if (!_permissions.CanDelete(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to delete Expenses.";
            return;
        }

        // The dialog is shown while the gate is held, so other commands queue behind the user's
        // answer.
        var confirmed = AppDialog.Show(
            $"Delete the expense \"{expense.ExpenseType}\" paid to {expense.PaidTo} for {CurrencyDisplay.Symbol} {expense.Amount:N2}? This cannot be undone.",
            "Confirm Delete Expense",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmed != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await _api.DeleteAsync(expense.Id);
            // Removed locally instead of reloading; if the API call throws, the row stays in the
            // list.
            Expenses.Remove(expense);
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

    // Account picker visibility follows the chosen payment mode.
    partial void OnPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        // Accounts load on first need only; the call is not awaited, and it waits on the gate if
        // another operation is running.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }
}
