/*
 * Manages recurring monthly expense templates and the confirmation of expenses that have come due,
 * by calling the automation and expense API clients and mirroring their results into observable
 * collections for the view. Each command wrapper passes its Core method through RunExclusiveAsync,
 * so at most one load or write runs at a time, and the Core methods call each other directly
 * inside that single hold. The constructor queues initialization through the same gate, so
 * commands issued early wait until categories, templates and the due list are loaded. Add, delete
 * and confirm check PermissionContext before doing anything else.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class RecurringExpensesViewModel : ObservableObject
{
    private readonly IAutomationApiClient _automationApi;
    private readonly IExpenseApiClient _expenseApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Initial and maximum count of one make this a mutex that async code can await; it is not
    /// reentrant, so code already holding it must call the Core methods and never the wrappers, or
    /// it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    // Recurring expense templates.
    public ObservableCollection<RecurringExpenseTemplateDto> Templates { get; } = new();

    // Due-now list for the manual confirmation screen.
    public ObservableCollection<DueRecurringExpenseDto> DueNow { get; } = new();

    /// <summary>
    /// Filled only by InitializeAsync, so categories are read once for the life of this view model.
    /// </summary>
    public ObservableCollection<ExpenseCategoryDto> CategoryOptions { get; } = new();

    [ObservableProperty] private ExpenseCategoryDto? selectedCategory;
    [ObservableProperty] private string expenseType = string.Empty;
    [ObservableProperty] private string paidTo = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private decimal amount;
    /// <summary>
    /// Starts as Cash and is not reset after a successful add, nor is SelectedCategory, so
    /// consecutive templates reuse both.
    /// </summary>
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private int dayOfMonth = 1;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;

    public RecurringExpensesViewModel(
        IAutomationApiClient automationApi,
        IExpenseApiClient expenseApi,
        PermissionContext permissions)
    {
        _automationApi = automationApi;
        _expenseApi = expenseApi;
        _permissions = permissions;
        // Not awaited because constructors cannot be async; taking the gate still orders it before
        // any command that arrives while it runs.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    // Every public command does its read/write under _dbGate and releases it, so
    // no interleaving of user actions can contend for concurrent DB contexts.
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        // Release sits in finally so a failed API call cannot leave the gate held and block every
        // later command.
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    private async Task InitializeAsync()
    {
        var cats = await _expenseApi.GetCategoriesAsync();
        CategoryOptions.Clear();
        foreach (var c in cats) CategoryOptions.Add(c);
        // Uses the Core methods because the gate is already held by the constructor's
        // RunExclusiveAsync call.
        await LoadTemplatesCoreAsync();
        await LoadDueNowCoreAsync();
    }

    /// <summary>
    /// The toolkit generates LoadTemplatesCommand from this method, dropping the Async suffix; the
    /// other wrappers follow the same pattern.
    /// </summary>
    [RelayCommand]
    private Task LoadTemplatesAsync() => RunExclusiveAsync(LoadTemplatesCoreAsync);

    private async Task LoadTemplatesCoreAsync()
    {
        var templates = await _automationApi.GetRecurringTemplatesAsync();
        Templates.Clear();
        foreach (var t in templates) Templates.Add(t);
    }

    [RelayCommand]
    private Task LoadDueNowAsync() => RunExclusiveAsync(LoadDueNowCoreAsync);

    private async Task LoadDueNowCoreAsync()
    {
        var due = await _automationApi.GetDueRecurringExpensesAsync();
        DueNow.Clear();
        foreach (var d in due) DueNow.Add(d);
        // For example, three due items give "3 recurring expense(s) due for confirmation."; an
        // empty list gives the nothing-due text.
        StatusMessage = due.Count == 0
            ? "Nothing due right now."
            : $"{due.Count} recurring expense(s) due for confirmation.";
    }

    [RelayCommand]
    private Task AddTemplateAsync() => RunExclusiveAsync(AddTemplateCoreAsync);

    private async Task AddTemplateCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to add recurring expense templates.";
            return;
        }
        if (SelectedCategory == null)
        {
            StatusMessage = "Select a category first.";
            return;
        }
        // Amount must be strictly positive, so zero is rejected along with negatives;
        // whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(ExpenseType) || string.IsNullOrWhiteSpace(PaidTo) || Amount <= 0m)
        {
            StatusMessage = "Expense type, paid to, and a positive amount are all required.";
            return;
        }
        // A value of 30 or 0 stops here before any API call.
        if (DayOfMonth < 1 || DayOfMonth > 28)
        {
            StatusMessage = "Day of month must be between 1 and 28 (to stay valid every month, including February).";
            return;
        }
        // Exact, case-sensitive comparison, so "cash" fails.
        if (PaymentMode != "Cash" && PaymentMode != "Bank")
        {
            StatusMessage = "Payment mode must be Cash or Bank.";
            return;
        }

        IsBusy = true;
        try
        {
            // Strings are trimmed, a blank description is sent as null, and the final true is
            // passed for every new template.
            await _automationApi.CreateRecurringTemplateAsync(new UpsertRecurringExpenseTemplateDto(
                ExpenseType.Trim(),
                SelectedCategory.Id,
                PaidTo.Trim(),
                string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                Amount,
                PaymentMode,
                DayOfMonth,
                true));
            ExpenseType = string.Empty;
            PaidTo = string.Empty;
            Description = string.Empty;
            Amount = 0m;
            DayOfMonth = 1;
            StatusMessage = "Template added.";
            // Reloading from the server rather than appending locally keeps Templates matching
            // what the API stored.
            await LoadTemplatesCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Add failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task DeleteTemplateAsync(RecurringExpenseTemplateDto? template) =>
        RunExclusiveAsync(() => DeleteTemplateCoreAsync(template));

    private async Task DeleteTemplateCoreAsync(RecurringExpenseTemplateDto? template)
    {
        if (!_permissions.CanDelete(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to delete recurring expense templates.";
            return;
        }

        // Deleting requires a Yes answer; any other dialog result returns with the list untouched.
        var confirm = AppDialog.Show(
            $"Delete the recurring expense template \"{template!.ExpenseType}\" ({CurrencyDisplay.Symbol} {template.Amount:N2}/month)? This does not affect expenses already recorded from it.",
            "Confirm Delete Template",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await _automationApi.DeleteRecurringTemplateAsync(template.Id);
            await LoadTemplatesCoreAsync();
            // The status is set after the reload, so it is the last message shown for this delete.
            StatusMessage = $"Deleted \"{template.ExpenseType}\".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task ConfirmDueAsync(DueRecurringExpenseDto? due) =>
        RunExclusiveAsync(() => ConfirmDueCoreAsync(due));

    private async Task ConfirmDueCoreAsync(DueRecurringExpenseDto? due)
    {
        if (!_permissions.CanAdd(PermissionModule.Expenses))
        {
            StatusMessage = "You don't have permission to record expenses.";
            return;
        }

        // Only items still present in the current due list can be confirmed.
        if (DueNow.All(d => d.TemplateId != due!.TemplateId))
        {
            // Reached when no entry in DueNow shares the template id, which includes an empty
            // list, so an item removed by an earlier confirm and reload cannot be recorded twice.
            StatusMessage = $"\"{due!.ExpenseType}\" was already confirmed for this period.";
            return;
        }

        var confirm = AppDialog.Show(
            $"Record \"{due!.ExpenseType}\" to {due.PaidTo} for {CurrencyDisplay.Symbol} {due.Amount:N2} as a real expense for this month? This cannot be undone.",
            "Confirm Recurring Expense",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            // DateTime.Today is the local date with the time set to midnight.
            await _automationApi.ConfirmRecurringExpenseAsync(due.TemplateId, DateTime.Today);
            StatusMessage = $"Confirmed \"{due.ExpenseType}\" - {CurrencyDisplay.Symbol} {due.Amount:N2} recorded as a real expense.";
            await LoadDueNowCoreAsync();
            // Templates are reloaded too, since confirming may change what the server returns for
            // a template.
            await LoadTemplatesCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Confirm failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
