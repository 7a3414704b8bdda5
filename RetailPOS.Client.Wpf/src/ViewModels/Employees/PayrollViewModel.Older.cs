/*
 * Drives a payroll screen that lists active employees and the salary payments for one month. It
 * generates a payslip for the selected employee, with optional allowances, deductions and a loan
 * installment, and pays an existing payment in cash or by bank. Every API sequence goes through
 * RunExclusiveAsync or LoadBankAccountsAsync, and both take the same one-slot semaphore, so this
 * instance never runs two of them at once. The first load starts from the constructor and is not
 * awaited. Selecting an employee reloads that employee's active loans, and the first bank-backed
 * payment mode loads bank accounts lazily.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Employees;

public partial class PayrollViewModel : ObservableObject
{
    private readonly IEmployeeApiClient _employeeApi;
    private readonly PermissionContext _permissions;
    private readonly IAccountingApiClient _accountingApi;
    /// <summary>
    /// Set only after a successful load, so a failed load leaves it false and a later switch to a
    /// bank mode tries again.
    /// </summary>
    private bool _bankAccountsLoaded;

    /// <summary>Bank picker for the pay run.</summary>
    public BankAccountChoice BankChoice { get; } = new();

    /// <summary>
    /// One permit, so loads, generation, payment and bank-account loading queue behind each other,
    /// including the fire-and-forget calls from the constructor and property handlers.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public PayrollViewModel(IEmployeeApiClient employeeApi, PermissionContext permissions,
        IAccountingApiClient? accountingApi = null)
    {
        // The null-forgiving operator only silences the compiler; without an accounting client the
        // field is really null, which LoadBankAccountsAsync checks.
        _accountingApi = accountingApi!;
        _employeeApi = employeeApi;
        _permissions = permissions;

        PeriodYear = DateTime.Today.Year;
        PeriodMonth = DateTime.Today.Month;
        PaymentModeOptions = new ObservableCollection<string> { "Cash", "Bank" };
        SelectedPaymentMode = "Cash";
        // The constructor returns before any data arrives, so callers see empty collections until
        // InitializeAsync completes under the gate.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _dbGate.WaitAsync();
        try
        {
            // Checked again inside the gate because two quick mode changes can both pass the
            // unguarded check in OnSelectedPaymentModeChanged before either load finishes.
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // Reapplies the current mode, which may have changed while this call waited for the
            // gate or the load.
            BankChoice.SetMode(SelectedPaymentMode);
        }
        catch { }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Releasing in finally means a throwing operation cannot leave the gate held and block every
    /// later command.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    public ObservableCollection<EmployeeDto> EmployeeOptions { get; } = new();
    public ObservableCollection<string> PaymentModeOptions { get; }
    public ObservableCollection<SalaryPaymentDto> SalaryPayments { get; } = new();
    public ObservableCollection<EmployeeLoanDto> ActiveLoanOptions { get; } = new();

    [ObservableProperty]
    private EmployeeDto? selectedEmployee;

    partial void OnSelectedEmployeeChanged(EmployeeDto? value) =>
        _ = RunExclusiveAsync(LoadActiveLoansAsync);

    [ObservableProperty]
    private int periodYear;

    [ObservableProperty]
    private int periodMonth;

    [ObservableProperty]
    private decimal allowances;

    [ObservableProperty]
    private decimal deductions;

    [ObservableProperty]
    private string selectedPaymentMode = null!;

    partial void OnSelectedPaymentModeChanged(string value)
    {
        BankChoice.SetMode(value);
        // Switching to a bank-backed mode for the first time sets the mode and then loads
        // accounts; switching back to Cash only sets the mode.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }

    [ObservableProperty]
    private EmployeeLoanDto? selectedLoanToDeduct;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    private async Task LoadActiveLoansAsync()
    {
        // Clearing before the null check means deselecting an employee empties the loan picker and
        // drops any chosen loan.
        ActiveLoanOptions.Clear();
        SelectedLoanToDeduct = null;

        if (SelectedEmployee == null)
        {
            return;
        }

        var loans = await _employeeApi.GetLoansAsync(SelectedEmployee.Id, CancellationToken.None);

        // The comparison is exact and case-sensitive, so only loans whose Status is precisely
        // "Active" are offered.
        foreach (var loan in loans.Where(l => l.Status == "Active"))
        {
            ActiveLoanOptions.Add(loan);
        }
    }

    private async Task InitializeAsync()
    {
        var employees = await _employeeApi.GetEmployeesAsync(CancellationToken.None);
        EmployeeOptions.Clear();
        foreach (var e in employees.Where(e => e.IsActive))
            EmployeeOptions.Add(e);
        // This fires OnSelectedEmployeeChanged while InitializeAsync still holds the gate, so the
        // loan load queues and runs after LoadCoreAsync finishes. If no employee is active, the
        // selection is null.
        SelectedEmployee = EmployeeOptions.FirstOrDefault();

        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    /// <summary>
    /// Callers must already hold the gate. The list is cleared only after the fetch returns, so a
    /// failed fetch leaves the previous rows in place.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        var payments = await _employeeApi.GetSalaryPaymentsAsync(PeriodYear, PeriodMonth, CancellationToken.None);
        SalaryPayments.Clear();
        foreach (var p in payments)
            SalaryPayments.Add(p);
    }

    [RelayCommand]
    private Task GenerateAsync() => RunExclusiveAsync(GenerateCoreAsync);

    private async Task GenerateCoreAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Payroll))
        {
            StatusMessage = "You don't have permission to generate payroll.";
            return;
        }

        if (SelectedEmployee == null)
        {
            StatusMessage = "Select an employee first.";
            return;
        }

        // For example, a month of 13 is rejected here before any dialog appears; the year is not
        // range-checked.
        if (PeriodMonth is < 1 or > 12)
        {
            StatusMessage = "Month must be between 1 and 12.";
            return;
        }

        if (Allowances < 0 || Deductions < 0)
        {
            StatusMessage = "Allowances and Deductions cannot be negative.";
            return;
        }

        // This text only informs the user; the deduction itself comes from the loan Id passed to
        // GenerateSalaryAsync.
        var loanNote = SelectedLoanToDeduct != null
            ? $"\nLoan installment will also be deducted (Remaining: {CurrencyDisplay.Symbol} {SelectedLoanToDeduct.RemainingBalance:N2})"
            : "";

        if (AppDialog.Show($"Generate a salary payslip for {SelectedEmployee.FullName} for {PeriodMonth}/{PeriodYear}?\n\n" +
                $"Allowances: {CurrencyDisplay.Symbol} {Allowances:N2}\nDeductions: {CurrencyDisplay.Symbol} {Deductions:N2}{loanNote}",
                "Confirm Generate Salary", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The selected loan's Id is sent, or null when no loan is chosen.
            await _employeeApi.GenerateSalaryAsync(new GenerateSalaryDto(
                SelectedEmployee.Id, PeriodYear, PeriodMonth, Allowances, Deductions, null, SelectedLoanToDeduct?.Id), CancellationToken.None);
            StatusMessage = "Salary generated for " + SelectedEmployee.FullName + ".";
            // Reset only after success, so a failed generation keeps the entered amounts for a
            // retry.
            Allowances = 0;
            Deductions = 0;
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Generate failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task PayAsync(SalaryPaymentDto payment) => RunExclusiveAsync(() => PayCoreAsync(payment));

    private async Task PayCoreAsync(SalaryPaymentDto payment)
    {
        if (!_permissions.CanAdd(PermissionModule.Payroll))
        {
            StatusMessage = "You don't have permission to pay salaries.";
            return;
        }

        // This local status check stops a second payment before any dialog or server call.
        if (payment.Status == "Paid")
        {
            StatusMessage = payment.EmployeeName + "'s salary for " + payment.PeriodMonth + "/" + payment.PeriodYear +
                " has already been paid.";
            return;
        }

        if (AppDialog.Show($"Pay {payment.EmployeeName} {CurrencyDisplay.Symbol} {payment.NetSalary:N2} for {payment.PeriodMonth}/{payment.PeriodYear} via {SelectedPaymentMode}? This cannot be undone.",
                "Confirm Salary Payment", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The payment date is the local time at the moment of confirmation, and the bank
            // account comes from the picker for the current mode.
            await _employeeApi.PaySalaryAsync(
                payment.Id, new PaySalaryDto(SelectedPaymentMode, DateTime.Now, null, BankChoice.IdFor(SelectedPaymentMode)), CancellationToken.None);
            StatusMessage = "Paid " + payment.EmployeeName + "'s salary for " + payment.PeriodMonth + "/" + payment.PeriodYear + ".";
            // Kept separate from the outer try so that a failed refresh is not reported as a
            // failed payment after the server accepted it.
            try
            {
                await LoadCoreAsync();
            }
            catch (Exception reloadEx)
            {
                // Removing the stale row stops the user from paying the same entry again from a
                // list that could not be reloaded.
                SalaryPayments.Remove(payment);
                StatusMessage = "Paid " + payment.EmployeeName + "'s salary for " + payment.PeriodMonth + "/" + payment.PeriodYear +
                    ", but the list could not be refreshed: " + reloadEx.Message;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Payment failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
