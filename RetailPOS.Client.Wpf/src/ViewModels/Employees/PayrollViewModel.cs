/*
 * Drives a WPF payroll page: it lists active employees and the salary records for a chosen year
 * and month, then generates, pays, re-pays, undoes or deletes those records through the employee
 * API. Every load and command runs through RunExclusiveAsync, so one SemaphoreSlim lets only one
 * API sequence run at a time. Commands check permissions first, then ask for confirmation, then
 * call the API and reload the list with LoadCoreAsync. The selected payment mode drives
 * BankChoice, and the bank account list is fetched on demand the first time a mode needs one.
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
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Employees
{
    public partial class PayrollViewModel : ObservableObject
    {
        private readonly IEmployeeApiClient _employeeApi;
        private readonly PermissionContext _permissions;
        /// <summary>
        /// Optional; when null, bank accounts are never loaded, and BankChoice keeps whatever state
        /// it starts with.
        /// </summary>
        private readonly IAccountingApiClient? _accountingApi;
        /// <summary>
        /// Set only after a successful bank load, so a failed load is retried the next time a
        /// bank-using mode is chosen.
        /// </summary>
        private bool _bankAccountsLoaded;

        /// <summary>
        /// Bank account picker state; its mode follows SelectedPaymentMode.
        /// </summary>
        public BankAccountChoice BankChoice { get; } = new();

        /// <summary>
        /// Holds only employees whose IsActive is true, filled once at start-up.
        /// </summary>
        public ObservableCollection<EmployeeDto> EmployeeOptions { get; } = new();
        /// <summary>
        /// Rows for PeriodYear/PeriodMonth, cleared and refilled in full on every reload.
        /// </summary>
        public ObservableCollection<SalaryPaymentDto> SalaryPayments { get; } = new();

        /// <summary>Active loans for the currently selected employee — feeds the "Deduct Loan Instalment" picker.</summary>
        public ObservableCollection<EmployeeLoanDto> ActiveLoanOptions { get; } = new();

        [ObservableProperty]
        private EmployeeDto? selectedEmployee;

        [ObservableProperty]
        private int periodYear;

        [ObservableProperty]
        private int periodMonth;

        [ObservableProperty]
        private decimal allowances;

        [ObservableProperty]
        private decimal deductions;

        /// <summary>
        /// Also decides the mode and bank account id sent when paying or changing a payment.
        /// </summary>
        [ObservableProperty]
        private string selectedPaymentMode;

        /// <summary>Optional — when set, this active loan's next instalment is deducted from the employee's salary.</summary>
        [ObservableProperty]
        private EmployeeLoanDto? selectedLoanToDeduct;

        [ObservableProperty]
        private string statusMessage;

        /// <summary>
        /// Set by the generate, pay and RunAsync paths, not by the plain loads.
        /// </summary>
        [ObservableProperty]
        private bool isBusy;

        /// <summary>Confirms a destructive action. Replaceable in tests.</summary>
        public System.Func<string, bool> Confirm { get; set; } =
            text => AppDialog.Show(text, "Confirm",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question)
                    == System.Windows.MessageBoxResult.Yes;

        public PayrollViewModel(IEmployeeApiClient employeeApi, PermissionContext permissions, IAccountingApiClient? accountingApi = null)
        {
            _accountingApi = accountingApi;
            _employeeApi = employeeApi;
            _permissions = permissions;
            // Defaults the period to the current month, which InitializeAsync then loads.
            PeriodYear = DateTime.Today.Year;
            PeriodMonth = DateTime.Today.Month;
            PaymentModeOptions = new ObservableCollection<string> { "Cash", "Bank" };
            // Assigning this runs OnSelectedPaymentModeChanged, so BankChoice gets its first mode
            // here.
            SelectedPaymentMode = "Cash";
            // The start-up load is fire-and-forget; because it holds the gate, any command issued
            // meanwhile waits for it to finish.
            _ = RunExclusiveAsync(InitializeAsync);
        }

        private async Task LoadBankAccountsAsync()
        {
            if (_accountingApi is null) return;
            // The flag is checked again after taking the gate, so two quick switches into a bank
            // mode still fetch the list only once.
            await _dbGate.WaitAsync();
            try
            {
                if (_bankAccountsLoaded) return;
                await BankChoice.LoadAsync(_accountingApi);
                _bankAccountsLoaded = true;
                // Re-applies the current mode after loading, in case the user changed it while the
                // fetch was pending.
                BankChoice.SetMode(SelectedPaymentMode);
            }
            catch { /* bank list stays empty */ }
            finally
            {
                _dbGate.Release();
            }
        }

        // Serialises the page's API calls so loads and commands never overlap.
        private readonly SemaphoreSlim _dbGate = new(1, 1);

        /// <summary>
        /// SemaphoreSlim is not re-entrant, so code already running under the gate calls the Core
        /// methods and RunAsync directly. Calling LoadAsync or another gated command from inside
        /// would wait forever. Nothing is caught here; callers that discard the task never see its
        /// exceptions.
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

        public ObservableCollection<string> PaymentModeOptions { get; }

        private async Task LoadActiveLoansAsync()
        {
            // Clears the previous employee's loans and selection before fetching, so a loan from
            // another employee can't stay selected for deduction.
            ActiveLoanOptions.Clear();
            SelectedLoanToDeduct = null;
            if (SelectedEmployee is null) return;

            var loans = await _employeeApi.GetLoansAsync(SelectedEmployee.Id);
            // Only loans whose Status is exactly "Active" are offered for deduction.
            foreach (var loan in loans.Where(l => l.Status == "Active"))
                ActiveLoanOptions.Add(loan);
        }

        private async Task InitializeAsync()
        {
            var employees = await _employeeApi.GetEmployeesAsync();
            EmployeeOptions.Clear();
            foreach (var employee in employees.Where(e => e.IsActive))
                EmployeeOptions.Add(employee);

            // Setting this triggers OnSelectedEmployeeChanged, whose gated loan load waits until
            // this initialisation releases the gate.
            SelectedEmployee = EmployeeOptions.FirstOrDefault();

            await LoadCoreAsync();
        }

        [RelayCommand]
        private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

        private async Task LoadCoreAsync()
        {
            var payments = await _employeeApi.GetSalaryPaymentsAsync(PeriodYear, PeriodMonth);
            SalaryPayments.Clear();
            foreach (var payment in payments)
                SalaryPayments.Add(payment);
        }

        [RelayCommand]
        private Task GenerateAsync() => RunExclusiveAsync(GenerateCoreAsync);

        private async Task GenerateCoreAsync()
        {
            // Checks run in a fixed order and stop at the first failure, so the user sees one
            // message at a time. For example, PeriodMonth 13 with a negative allowance reports
            // only the month.
            if (!_permissions.CanAdd(PermissionModule.PayrollPayments)) { StatusMessage = "You don't have permission to generate payroll."; return; }
            if (SelectedEmployee is null) { StatusMessage = "Select an employee first."; return; }
            if (PeriodMonth is < 1 or > 12) { StatusMessage = "Month must be between 1 and 12."; return; }
            if (Allowances < 0 || Deductions < 0) { StatusMessage = "Allowances and Deductions cannot be negative."; return; }

            // The loan line is added to the prompt only when a loan is picked for deduction.
            if (AppDialog.Show($"Generate a salary payslip for {SelectedEmployee.FullName} for {PeriodMonth}/{PeriodYear}?\n\n" +
                               $"Allowances: {Converters.CurrencyDisplay.Symbol} {Allowances:N2}\nDeductions: {Converters.CurrencyDisplay.Symbol} {Deductions:N2}" +
                               (SelectedLoanToDeduct is null ? "" : $"\nLoan installment will also be deducted (Remaining: {Converters.CurrencyDisplay.Symbol} {SelectedLoanToDeduct.RemainingBalance:N2})"),
                              "Confirm Generate Salary",
                              System.Windows.MessageBoxButton.YesNo,
                              System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            IsBusy = true;
            try
            {
                // The loan id is null when no loan is selected, and the sixth argument is always
                // null here.
                await _employeeApi.GenerateSalaryAsync(new GenerateSalaryDto(
                    SelectedEmployee.Id, PeriodYear, PeriodMonth, Allowances, Deductions, null,
                    SelectedLoanToDeduct?.Id));
                StatusMessage = $"Salary generated for {SelectedEmployee.FullName}.";
                // Allowances and deductions reset only after a successful generate, so they are
                // kept for a retry after a failure.
                Allowances = 0m; Deductions = 0m;
                await LoadCoreAsync();
            }
            catch (Exception ex) { StatusMessage = $"Generate failed: {ex.Message}"; }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private Task PayAsync(SalaryPaymentDto payment) => RunExclusiveAsync(() => PayCoreAsync(payment));

        private async Task PayCoreAsync(SalaryPaymentDto payment)
        {
            if (!_permissions.CanAdd(PermissionModule.PayrollPayments)) { StatusMessage = "You don't have permission to pay salaries."; return; }
            // Stops a second payment of a row already marked "Paid" before the user is asked
            // anything.
            if (payment.Status == "Paid")
            {
                StatusMessage = $"{payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear} has already been paid.";
                return;
            }
            if (AppDialog.Show($"Pay {payment.EmployeeName} {Converters.CurrencyDisplay.Symbol} {payment.NetSalary:N2} for {payment.PeriodMonth}/{payment.PeriodYear} via {SelectedPaymentMode}?",
                              "Confirm Salary Payment",
                              System.Windows.MessageBoxButton.YesNo,
                              System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            IsBusy = true;
            try
            {
                // The paid date is the moment of payment, and the bank account id comes from
                // BankChoice for the chosen mode.
                await _employeeApi.PaySalaryAsync(payment.Id, new PaySalaryDto(
                    SelectedPaymentMode, DateTime.Now, null, BankChoice.IdFor(SelectedPaymentMode)));
                StatusMessage = $"Paid {payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear}.";
                // The reload has its own try, so a refresh error after a successful payment is not
                // reported as a failed payment.
                try { await LoadCoreAsync(); }
                catch (Exception reloadEx)
                {
                    // Without a fresh list, the paid row is taken out locally so it can't be paid
                    // again from a stale entry.
                    SalaryPayments.Remove(payment);
                    StatusMessage = $"Paid {payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear}, but the list could not be refreshed: {reloadEx.Message}";
                }
            }
            catch (Exception ex) { StatusMessage = $"Payment failed: {ex.Message}"; }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private Task ChangePaymentAsync(SalaryPaymentDto payment) => RunExclusiveAsync(async () =>
        {
            if (payment is null) return;
            // Needs both the "Paid" status and a PaidDate; the pattern captures that date so a
            // change of mode keeps the original payment date.
            if (payment.Status != "Paid" || payment.PaidDate is not { } paidDate)
            {
                StatusMessage = "This salary has not been paid yet.";
                return;
            }
            if (!_permissions.CanEdit(PermissionModule.PayrollPayments)) { StatusMessage = "You don't have permission to edit salary payments."; return; }
            // Uses the replaceable Confirm delegate instead of calling AppDialog directly, so
            // tests can answer the prompt.
            if (!Confirm($"Change how {payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear} was paid to {SelectedPaymentMode}?"))
                return;

            // RunAsync takes no gate, so it can run safely inside this gated lambda.
            await RunAsync(async () =>
            {
                await _employeeApi.UpdateSalaryPaymentAsync(payment.Id, new PaySalaryDto(
                    SelectedPaymentMode, paidDate, null, BankChoice.IdFor(SelectedPaymentMode)));
                StatusMessage = $"Salary payment changed for {payment.EmployeeName}.";
            });
        });

        [RelayCommand]
        private Task UndoPaymentAsync(SalaryPaymentDto payment) => RunExclusiveAsync(async () =>
        {
            // Unpaid rows are ignored silently, with no status message.
            if (payment is null || payment.Status != "Paid") return;
            if (!_permissions.CanDelete(PermissionModule.PayrollPayments)) { StatusMessage = "You don't have permission to undo salary payments."; return; }
            if (!Confirm($"Undo the payment of {payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear}? It becomes unpaid again and leaves the books; a loan instalment taken from it is given back."))
                return;

            await RunAsync(async () =>
            {
                await _employeeApi.UndoSalaryPaymentAsync(payment.Id);
                StatusMessage = $"{payment.EmployeeName}'s salary payment was undone.";
            });
        });

        [RelayCommand]
        private Task DeleteSalaryAsync(SalaryPaymentDto payment) => RunExclusiveAsync(async () =>
        {
            if (payment is null) return;
            if (!_permissions.CanDelete(PermissionModule.PayrollPayments)) { StatusMessage = "You don't have permission to delete salaries."; return; }
            // The warning about the books is added only for rows marked "Paid".
            if (!Confirm($"Delete {payment.EmployeeName}'s salary for {payment.PeriodMonth}/{payment.PeriodYear}?" +
                         (payment.Status == "Paid" ? " Its payment is removed from the books too." : "")))
                return;

            await RunAsync(async () =>
            {
                await _employeeApi.DeleteSalaryAsync(payment.Id);
                StatusMessage = $"{payment.EmployeeName}'s salary was deleted.";
            });
        });

        /// <summary>
        /// Runs an API operation and then reloads the period. A failure in either step shows the
        /// same "Failed:" message, and IsBusy is cleared either way.
        /// </summary>
        private async Task RunAsync(Func<Task> operation)
        {
            IsBusy = true;
            try
            {
                await operation();
                await LoadCoreAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Loans reload under the gate, so they wait for any running command before the list
        /// changes.
        /// </summary>
        partial void OnSelectedEmployeeChanged(EmployeeDto? value)
            => _ = RunExclusiveAsync(LoadActiveLoansAsync);

        partial void OnSelectedPaymentModeChanged(string value)
        {
            // The mode is applied at once, before any bank list exists; LoadBankAccountsAsync
            // applies it again after fetching.
            BankChoice.SetMode(value);
            // Only the Bank mode needs the bank list, so don't fetch it at page-open.
            if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
                _ = LoadBankAccountsAsync();
        }
    }
}
