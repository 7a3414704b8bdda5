/*
 * A WPF view model that loads, from the pump routine API, cash-book and daily-profit rows for a
 * date range, the safe summary, supplier dues, one month's expense budget and the recurring
 * expenses, and offers commands that change them. The constructor starts InitAsync without
 * awaiting it. InitAsync reads the supplier terms setting and fills the bank picker, then runs
 * LoadAsync. Most write commands call the API and then reload every list through LoadAsync, but
 * saving the budget reloads only the budget grid. Failures are shown in StatusMessage instead of
 * being thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>"Station money" — the cash book, daily profit, the safe balance
/// (with deposit-to-bank), supplier dues, the expense budget vs actual, and
/// recurring expenses. All API-backed.</summary>
public partial class StationMoneyViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly ISystemSettingsApiClient _settings;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    public StationMoneyViewModel(IPumpRoutineApiClient routine,
        ISystemSettingsApiClient settings, UserSessionService session,
        PermissionContext permissions, LocalizationService loc)
    {
        _routine = routine;
        _settings = settings;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        BankChoice = new BankAccountChoice();
        BankChoice.SetMode("Bank");   // deposits go to BANK, not Safe
        // Fire-and-forget: InitAsync catches its own setup failures, and LoadAsync catches its
        // own, so no exception escapes this discarded task.
        _ = InitAsync();
    }

    public ObservableCollection<CashBookDayDto> CashDays { get; } = [];
    public ObservableCollection<DailyProfitDto> ProfitDays { get; } = [];
    public ObservableCollection<SupplierDueDto> SupplierDues { get; } = [];
    public ObservableCollection<ExpenseBudgetRow> Budget { get; } = [];
    public ObservableCollection<RecurringExpenseDto> Recurring { get; } = [];

    /// <summary>Bank account picker for deposits.</summary>
    public BankAccountChoice BankChoice { get; }
    public IReadOnlyList<string> Rules { get; } = ["Weekly", "Monthly", "Yearly"];

    private async Task InitAsync()
    {
        try
        {
            var terms = await _settings.GetValueAsync("FuelStation.SupplierTermsDays");
            // A missing setting falls back to seven days.
            TermsDaysText = terms ?? "7";
            // The accounting client is resolved from the application's service provider instead of
            // being injected. When it is not registered, the bank picker is left unloaded.
            if (App.Services?.GetService(typeof(IAccountingApiClient))
                is IAccountingApiClient acct)
                await BankChoice.LoadAsync(acct);
        }
        catch { /* keep defaults */ }
        // Runs even when the settings or bank load failed, because the catch above only swallows
        // those errors.
        await LoadAsync();
    }

    /// <summary>
    /// The default range runs from 14 days before today up to today.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-14);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private SafeSummaryDto? safe;
    [ObservableProperty] private string depositText = string.Empty;
    [ObservableProperty] private string? depositSlip;

    // ---- Budget ----
    [ObservableProperty] private DateTime budgetMonth = DateTime.Today;
    /// <summary>
    /// Changing the month reloads only the budget grid, and the task is not awaited.
    /// </summary>
    partial void OnBudgetMonthChanged(DateTime value) => _ = LoadBudgetAsync();

    [ObservableProperty] private string termsDaysText = string.Empty;
    [ObservableProperty] private string recurringExpenseIdText = string.Empty;
    [ObservableProperty] private string recurringRule = "Monthly";
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Each list is cleared just before its own request. If a request throws, the remaining
            // steps are skipped. That list stays empty, lists loaded earlier keep the new data,
            // and later lists keep their old rows.
            CashDays.Clear();
            foreach (var d in await _routine.GetCashBookDaysAsync(FromDate, ToDate))
                CashDays.Add(d);
            ProfitDays.Clear();
            foreach (var p in await _routine.GetDailyProfitAsync(FromDate, ToDate))
                ProfitDays.Add(p);
            Safe = await _routine.GetSafeSummaryAsync();
            SupplierDues.Clear();
            foreach (var s in await _routine.GetSupplierDuesAsync())
                SupplierDues.Add(s);
            await LoadBudgetAsync();
            Recurring.Clear();
            foreach (var r in await _routine.GetRecurringExpensesAsync())
                Recurring.Add(r);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DepositAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Cash))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // The amount is parsed with the current culture and must be positive, so "0", "-5" and
        // "abc" are all rejected.
        if (!decimal.TryParse(DepositText, out var amount) || amount <= 0)
        {
            StatusMessage = "Enter a valid amount.";
            return;
        }
        try
        {
            // The target account comes from the picker's Bank mode. A session without a user id
            // sends 0.
            await _routine.DepositSafeToBankAsync(amount, BankChoice.IdFor("Bank"),
                DepositSlip, _session.UserId ?? 0);
            // The inputs are cleared only after the deposit call succeeds.
            DepositText = string.Empty;
            DepositSlip = null;
            StatusMessage = _loc["CashDrops.Saved"];
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    private async Task LoadBudgetAsync()
    {
        Budget.Clear();
        // Only the year and month of BudgetMonth are used; the day is ignored. This method has no
        // catch, so errors reach the caller's handler.
        foreach (var b in await _routine.GetExpenseBudgetAsync(BudgetMonth.Year, BudgetMonth.Month))
            Budget.Add(new ExpenseBudgetRow(b));
    }

    [RelayCommand]
    private async Task SaveBudgetAsync()
    {
        if (!_permissions.CanApprove(PermissionModule.Cash))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // Only rows whose text differs from the loaded value are sent. Text that does not
            // parse as a decimal, including an empty box, is sent as null; for example, clearing
            // "250" sends null for that category.
            foreach (var row in Budget.Where(b => b.Changed))
                await _routine.SetExpenseBudgetAsync(row.Dto.CategoryId,
                    decimal.TryParse(row.BudgetText, out var v) ? v : null);
            // Rebuilding the rows makes every Changed flag false again.
            await LoadBudgetAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveTermsAsync()
    {
        // Non-integers and negative values are rejected, while 0 is accepted.
        if (!int.TryParse(TermsDaysText, out var d) || d < 0)
        {
            StatusMessage = _loc["Money.BadTerms"];
            return;
        }
        try
        {
            await _settings.SetValueAsync("FuelStation.SupplierTermsDays", d.ToString());
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task MakeRecurringAsync()
    {
        // The typed expense number must be an integer. The rule is passed as selected, with
        // Monthly as the default.
        if (!int.TryParse(RecurringExpenseIdText, out var id))
        {
            StatusMessage = _loc["Money.BadExpenseNo"];
            return;
        }
        try
        {
            await _routine.SetExpenseRecurringAsync(id, RecurringRule);
            RecurringExpenseIdText = string.Empty;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task StopRecurringAsync(RecurringExpenseDto? r)
    {
        // Does nothing when no row is supplied.
        if (r is null) return;
        try
        {
            // A null rule turns off recurrence for that expense.
            await _routine.SetExpenseRecurringAsync(r.ExpenseId, null);
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task PostDueAsync()
    {
        try
        {
            // The server returns how many due expenses it posted, and that number fills the
            // localized message.
            var count = await _routine.PostDueRecurringExpensesAsync();
            StatusMessage = string.Format(_loc["Money.Posted"], count);
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}

/// <summary>One editable row of the budget-vs-actual grid.</summary>
public partial class ExpenseBudgetRow : ObservableObject
{
    [ObservableProperty] private string budgetText;

    public ExpenseBudgetRow(ExpenseBudgetDto d)
    {
        Dto = d;
        // A zero budget is shown as an empty box. "0.##" drops trailing zeros, so 250.50 shows as
        // "250.5" and 1200 as "1200".
        budgetText = d.Budget == 0 ? string.Empty : d.Budget.ToString("0.##");
    }

    public ExpenseBudgetDto Dto { get; }
    /// <summary>
    /// Compares against the same formatting used to build the row, so typing "250.50" over a loaded
    /// 250.5 counts as changed even though the value is equal.
    /// </summary>
    public bool Changed =>
        BudgetText != (Dto.Budget == 0 ? string.Empty : Dto.Budget.ToString("0.##"));
}
