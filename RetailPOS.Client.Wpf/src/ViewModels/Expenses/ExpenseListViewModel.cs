/*
 * Backs an expenses screen where the user manages categories, creates, edits and deletes expenses,
 * and sees the recent list. Each backend await goes through the single-slot _dbGate, either via
 * RunExclusiveAsync or, for the bank-account load, by taking the gate directly. The constructor
 * queues the category and recent-list load through that gate. Money accounts are fetched at most
 * once after a successful load: when a payment mode that uses a bank account is picked, or when an
 * expense with such a mode is opened for edit. Changes to the Expenses collection re-raise the
 * header text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Expenses;

/// <summary>Expenses screen: quick category management, the expense
/// form, and the recent list. One screen, no extra navigation.</summary>
public partial class ExpenseListViewModel : ObservableObject
{
    private readonly IExpenseApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Optional; while null, BankChoice is never loaded and the lazy and edit-time loads do
    /// nothing.
    /// </summary>
    private readonly IAccountingApiClient? _accountingApi;
    /// <summary>
    /// Set only after a successful load, so a failed load is retried on the next qualifying mode
    /// change or edit.
    /// </summary>
    private bool _bankAccountsLoaded;
    /// <summary>
    /// Initial and maximum count of 1, so only one holder at a time; it is not reentrant, so code
    /// already inside the gate must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>The money account the expense was paid through - shown only for payment
    /// modes that use a bank account.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    public ExpenseListViewModel(IExpenseApiClient api, PermissionContext permissions,
                                LocalizationService loc, IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _api = api;
        _permissions = permissions;
        _loc = loc;
        // The header embeds Expenses.Count, so any add, remove or clear must refresh it.
        Expenses.CollectionChanged += (_, _) => OnPropertyChanged(nameof(RecentExpensesHeaderText));
        // The header comes from a localized template, so a language switch must re-raise it too.
        WeakEvents.Language(_loc, this, vm => vm.OnPropertyChanged(nameof(RecentExpensesHeaderText)));
        // Serialise the backend awaits so one slow request can't stack a
        // concurrent one on the same DbContext.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    // Load the money accounts once, lazily: the first time a payment mode that
    // uses a bank account is chosen (OnPaymentModeChanged below). Never at
    // construction.
    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _dbGate.WaitAsync();
        try
        {
            // Checked again inside the gate because several mode changes can queue loads before
            // the first finishes; the later ones return here.
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // The mode may have changed while this call waited on the gate, so it is reapplied to
            // the freshly loaded accounts.
            BankChoice.SetMode(PaymentMode);
        }
        catch
        {
            // leaves _bankAccountsLoaded false so a later attempt retries
        }
        finally { _dbGate.Release(); }
    }

    /// <summary>Serialises every backend await on this screen (load, category
    /// add, save, edit-fetch, delete) so that concurrent requests never share
    /// one DbContext: one gate, never two awaits in flight.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// The localized template receives the current count as its first format argument.
    /// </summary>
    public string RecentExpensesHeaderText => string.Format(_loc["Expenses.RecentExpensesCount"], Expenses.Count);

    public ObservableCollection<ExpenseListItemDto> Expenses { get; } = new();
    public ObservableCollection<ExpenseCategoryDto> CategoryOptions { get; } = new();

    [ObservableProperty] private DateTime _expenseDate = DateTime.Today;
    [ObservableProperty] private string _expenseType = "General Expense";
    [ObservableProperty] private ExpenseCategoryDto? _selectedCategory;
    [ObservableProperty] private string? _newCategoryName;
    [ObservableProperty] private string _paidTo = string.Empty;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private string _paymentMode = "Cash";

    /// <summary>
    /// Runs after PaymentMode changes, including when EditAsync sets it; the load is
    /// fire-and-forget and queues behind whatever holds the gate.
    /// </summary>
    partial void OnPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }

    /// <summary>Date the expense form resets to after each save, so consecutive
    /// entries stay on it.</summary>
    public DateTime? DefaultExpenseDate { get; set; }

    [RelayCommand]
    private Task AddCategoryAsync() => RunExclusiveAsync(async () =>
        {
            // Checked inside the gate, so a denied user gets the message without any backend call.
            if (!_permissions.CanAdd(PermissionModule.Expenses))
            {
                StatusMessage = "You don't have permission to add expense categories."; return;
            }
            try
            {
                // A null name is sent as an empty string, and any rejection surfaces as
                // StatusMessage through the catch.
                var added = await _api.AddCategoryAsync(NewCategoryName ?? string.Empty);
                // Keep the list in case-insensitive name order: put a new category
                // into its sorted spot instead of re-sorting the whole list.
                var existing = System.Linq.Enumerable.FirstOrDefault(CategoryOptions,
                    c => c.Id == added.Id);
                // If the API returns an Id already in the list, nothing is inserted and that entry
                // is simply selected. Otherwise the loop stops at the first name that compares
                // greater: with Fuel and Rent, adding Office stops at index 1, giving Fuel,
                // Office, Rent. The spot is only correct when the list is already in that order.
                if (existing is null)
                {
                    existing = added;
                    int i = 0;
                    while (i < CategoryOptions.Count
                           && string.Compare(CategoryOptions[i].Name, added.Name,
                               StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        i++;
                    }
                    CategoryOptions.Insert(i, existing);
                }
                SelectedCategory = existing;
                NewCategoryName = null;
                StatusMessage = null;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
            }
        });

    [ObservableProperty] private string? _statusMessage;
    /// <summary>
    /// Set only by save and delete.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsNotEditing))]
    private int? _editingId;
    public bool IsNotEditing => EditingId is null;
    public bool IsEditing => EditingId is not null;

    private async Task InitializeAsync()
    {
        var categories = await _api.GetCategoriesAsync();
        // The list is replaced rather than merged, and keeps the order the API returned.
        CategoryOptions.Clear();
        foreach (var c in categories) CategoryOptions.Add(c);
        SelectedCategory = null;                         // intentionally blank, no default
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        // Asks for recent expenses with 50 as the argument; the collection is cleared and
        // refilled, not merged.
        var recent = await _api.GetRecentAsync(50);
        Expenses.Clear();
        foreach (var e in recent) Expenses.Add(e);
    }

    [RelayCommand]
    private Task SaveAsync() => RunExclusiveAsync(SaveCoreAsync);

    private async Task SaveCoreAsync()
    {
        bool editing = EditingId is not null;
        // The permission checked depends on the mode: add when EditingId is null, edit otherwise.
        // Permission is tested before the required fields.
        if (!editing && !_permissions.CanAdd(PermissionModule.Expenses)) { StatusMessage = "You don't have permission to add Expenses."; return; }
        if (editing && !_permissions.CanEdit(PermissionModule.Expenses)) { StatusMessage = "You don't have permission to edit Expenses."; return; }
        // Amount must be strictly positive, so the 0 that ClearForm leaves is rejected until a
        // value is entered.
        if (SelectedCategory is null || string.IsNullOrWhiteSpace(PaidTo) || Amount <= 0) { StatusMessage = "Category, Paid To, and a positive Amount are required."; return; }
        IsBusy = true;
        try
        {
            var dto = new UpsertExpenseDto(ExpenseDate, ExpenseType, SelectedCategory.Id, PaidTo,
                Description, Amount, PaymentMode, MoneyAccountId: BankChoice.IdFor(PaymentMode));
            if (EditingId is int id) await _api.UpdateAsync(id, dto); else await _api.CreateAsync(dto);
            StatusMessage = "Expense saved.";
            // Cleared before the reload, so the next entry starts fresh even while the list is
            // refreshing.
            ClearForm();
            await LoadCoreAsync();
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private void ClearForm()
    {
        // ExpenseType, SelectedCategory and PaymentMode are left as they were, so consecutive
        // entries reuse them.
        EditingId = null;                                 // resets to Add mode
        PaidTo = string.Empty;
        Description = null;
        Amount = 0;
        // Without DefaultExpenseDate, the date falls back to today.
        ExpenseDate = DefaultExpenseDate ?? DateTime.Today;
    }

    [RelayCommand]
    private Task EditAsync(ExpenseListItemDto expense) => RunExclusiveAsync(async () =>
        {
            if (expense is null) return;
            try
            {
                var dto = await _api.GetForEditAsync(expense.Id);
                // A missing record refreshes the list so the stale row disappears.
                if (dto is null) { StatusMessage = "This expense no longer exists."; await LoadCoreAsync(); return; }
                // Only a payment mode that uses a bank account shows the money-account
                // combo (see OnPaymentModeChanged) - load it now so the edit can
                // select that account.
                if (_accountingApi is not null && !_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(dto.PaymentMode))
                {
                    // Loads directly rather than through LoadBankAccountsAsync: this code already
                    // holds _dbGate, and waiting on it again would never return.
                    await BankChoice.LoadAsync(_accountingApi);
                    _bankAccountsLoaded = true;
                }
                EditingId = expense.Id;
                ExpenseDate = dto.ExpenseDate;
                ExpenseType = dto.ExpenseType;
                // If the category is not among the options, the current selection is kept.
                SelectedCategory = CategoryOptions.FirstOrDefault(c => c.Id == dto.CategoryId) ?? SelectedCategory;
                PaidTo = dto.PaidTo;
                Description = dto.Description;
                Amount = dto.Amount;
                // Set after the accounts are loaded, so OnPaymentModeChanged sees
                // _bankAccountsLoaded and starts no second load.
                PaymentMode = dto.PaymentMode;
                // Runs after the accounts are loaded and the mode is set, so the stored account
                // can be matched.
                BankChoice.Select(dto.MoneyAccountId);
                StatusMessage = "Editing this expense - change it and press Save changes.";
            }
            catch (Exception ex) { StatusMessage = "Load failed: " + ex.Message; }
        });

    /// <summary>
    /// Makes no backend call, so it runs outside the gate and can proceed while another operation
    /// is pending.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        ClearForm();
        StatusMessage = null;
    }

    [RelayCommand]
    private Task DeleteAsync(ExpenseListItemDto expense) => RunExclusiveAsync(() => DeleteCoreAsync(expense));

    private async Task DeleteCoreAsync(ExpenseListItemDto expense)
    {
        // Checked before the dialog, so a denied user is never asked to confirm.
        if (!_permissions.CanDelete(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to delete Expenses.";
            return;
        }
        // The dialog is shown while the gate is held, so other screen actions queue until the user
        // answers.
        var confirm = AppDialog.Show(
            $"Delete the expense \"{expense.ExpenseType}\" paid to {expense.PaidTo} for {CurrencyDisplay.Symbol} {expense.Amount:N2}? It is removed from the books.",
            "Confirm Delete Expense", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        IsBusy = true;
        try
        {
            await _api.DeleteAsync(expense.Id);
            // The row is removed locally instead of reloading, which also refreshes the header
            // count.
            Expenses.Remove(expense);
            // Leaves edit mode if the deleted expense was open, so a later Save does not target a
            // removed record.
            if (EditingId == expense.Id) ClearForm();
        }
        catch (Exception ex) { StatusMessage = "Delete failed: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
