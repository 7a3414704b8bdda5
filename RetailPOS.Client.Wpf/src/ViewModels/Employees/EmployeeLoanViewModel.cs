/*
 * Drives a WPF screen that records employee loans and loan repayments through the employee API
 * client. The constructor starts loading active employees and all loans, and selecting a loan
 * loads that loan's repayments. Every operation that calls the API goes through RunExclusiveAsync,
 * which lets only one run at a time. Commands wrap "Core" methods, and those methods call each
 * other directly because they already hold the gate. Creating a loan and recording a repayment
 * both check the add permission, validate input and ask for confirmation in a dialog before
 * saving, then reload the affected lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Employees;

public partial class EmployeeLoanViewModel : ObservableObject
{
    private readonly IEmployeeApiClient _employeeApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<EmployeeDto> EmployeeOptions { get; } = new();
    public ObservableCollection<EmployeeLoanDto> Loans { get; } = new();
    public ObservableCollection<EmployeeLoanRepaymentDto> SelectedLoanRepayments { get; } = new();

    /// <summary>
    /// A semaphore with a count of one acts as an async lock. It is not reentrant, so code already
    /// running inside RunExclusiveAsync must not await RunExclusiveAsync again, or that nested wait
    /// would never complete.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public EmployeeLoanViewModel(IEmployeeApiClient employeeApi, PermissionContext permissions)
    {
        _employeeApi = employeeApi;
        _permissions = permissions;
        LoanDate = DateTime.Now;
        RepaymentDate = DateTime.Now;

        // The task is discarded, so the constructor returns before loading finishes and no caller
        // can await the load or see its errors.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    /// <summary>
    /// Serialises every operation that touches the shared API connection; this is required
    /// because selecting a loan already fires a load of its repayments.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Waits asynchronously, so a queued operation does not block the UI thread.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Releasing in finally means an operation that throws still frees the gate for later
            // commands.
            _dbGate.Release();
        }
    }

    private async Task InitializeAsync()
    {
        var employees = await _employeeApi.GetEmployeesAsync();
        EmployeeOptions.Clear();
        // Only active employees are offered for new loans.
        foreach (var employee in employees.Where(e => e.IsActive))
        {
            EmployeeOptions.Add(employee);
        }

        // This is null when there are no active employees, and CreateLoanCoreAsync then refuses to
        // save.
        SelectedEmployee = EmployeeOptions.FirstOrDefault();
        // Calls the core method directly because the gate is already held here.
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        var loans = await _employeeApi.GetLoansAsync();
        Loans.Clear();
        foreach (var loan in loans)
        {
            Loans.Add(loan);
        }
    }

    private async Task LoadRepaymentsAsync()
    {
        // Clears first, so a previous loan's repayments disappear even when the selection becomes
        // null.
        SelectedLoanRepayments.Clear();
        if (SelectedLoan is null) return;

        var repayments = await _employeeApi.GetLoanRepaymentsAsync(SelectedLoan.Id);
        foreach (var repayment in repayments)
        {
            SelectedLoanRepayments.Add(repayment);
        }
    }

    /// <summary>
    /// If another operation holds the gate, such as a save that is reloading loans, this repayment
    /// load waits until that operation finishes.
    /// </summary>
    partial void OnSelectedLoanChanged(EmployeeLoanDto? value)
        => _ = RunExclusiveAsync(LoadRepaymentsAsync);

    // ── Create loan ──────────────────────────────────────────────────────────
    [ObservableProperty] private EmployeeDto? selectedEmployee;
    [ObservableProperty] private decimal loanAmount;
    [ObservableProperty] private DateTime loanDate;
    [ObservableProperty] private decimal monthlyInstallment;
    [ObservableProperty] private string? notes;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private EmployeeLoanDto? selectedLoan;

    [RelayCommand]
    private Task CreateLoanAsync() => RunExclusiveAsync(CreateLoanCoreAsync);

    private async Task CreateLoanCoreAsync()
    {
        // Creating a loan and recording a repayment both require the same add permission on the
        // EmployeeLoans module.
        if (!_permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.EmployeeLoans))
        {
            StatusMessage = "You don't have permission to record employee loans.";
            return;
        }
        if (SelectedEmployee is null || LoanAmount <= 0)
        {
            StatusMessage = "Select an employee and enter a loan amount greater than zero.";
            return;
        }
        if (MonthlyInstallment <= 0)
        {
            StatusMessage = "Enter a monthly installment greater than zero.";
            return;
        }
        // The confirmation comes before IsBusy is set, so declining changes no state.
        var confirmation = AppDialog.Show(
            $"Record a loan of {CurrencyDisplay.Symbol} {LoanAmount:N2} for {SelectedEmployee.FullName} ({CurrencyDisplay.Symbol} {MonthlyInstallment:N2}/month installment)?",
            "Confirm Employee Loan", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirmation != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await _employeeApi.CreateLoanAsync(new CreateEmployeeLoanDto(
                SelectedEmployee.Id, LoanAmount, LoanDate, MonthlyInstallment, Notes));
            StatusMessage = $"Loan recorded for {SelectedEmployee.FullName}.";
            // Only the amounts and notes are reset; the selected employee and loan date stay for
            // the next entry.
            LoanAmount = 0;
            MonthlyInstallment = 0;
            Notes = null;
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            // On failure the entered values are kept, so the user can retry.
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Record repayment (settlement) ────────────────────────────────────────
    [ObservableProperty] private decimal repaymentAmount;
    [ObservableProperty] private DateTime repaymentDate;

    [RelayCommand]
    private Task RecordRepaymentAsync() => RunExclusiveAsync(RecordRepaymentCoreAsync);

    private async Task RecordRepaymentCoreAsync()
    {
        if (!_permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.EmployeeLoans))
        {
            StatusMessage = "You don't have permission to record loan repayments.";
            return;
        }
        if (SelectedLoan is null || RepaymentAmount <= 0)
        {
            StatusMessage = "Select a loan and enter a repayment amount greater than zero.";
            return;
        }
        // Loan status is compared as a literal string.
        if (SelectedLoan.Status == "Completed")
        {
            StatusMessage = "This loan is already fully repaid.";
            return;
        }
        // Caps the payment at the remaining balance. For example, with a balance of 150, entering
        // 200 records 150 and the dialog names both amounts, while entering 100 records 100.
        var effectiveAmount = Math.Min(RepaymentAmount, SelectedLoan.RemainingBalance);
        var message = RepaymentAmount > SelectedLoan.RemainingBalance
            ? $"{SelectedLoan.EmployeeName} only owes {CurrencyDisplay.Symbol} {SelectedLoan.RemainingBalance:N2}. Record a repayment of {CurrencyDisplay.Symbol} {effectiveAmount:N2} (the full remaining balance) instead of {CurrencyDisplay.Symbol} {RepaymentAmount:N2}?"
            : $"Record a repayment of {CurrencyDisplay.Symbol} {RepaymentAmount:N2} for {SelectedLoan.EmployeeName}?";
        var confirmation = AppDialog.Show(message, "Confirm Loan Repayment",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirmation != System.Windows.MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            // The capped effectiveAmount is sent, not the raw RepaymentAmount.
            await _employeeApi.RecordLoanRepaymentAsync(SelectedLoan.Id, new RecordLoanRepaymentDto(RepaymentDate, effectiveAmount));
            StatusMessage = "Repayment recorded.";
            RepaymentAmount = 0;
            // Loans are reloaded first for the updated balance and status, then the repayments of
            // SelectedLoan are reloaded.
            await LoadCoreAsync();
            await LoadRepaymentsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Repayment failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
