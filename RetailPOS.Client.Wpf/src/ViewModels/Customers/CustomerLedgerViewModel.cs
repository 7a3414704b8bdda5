/*
 * Loads the customer list once at construction, shows the ledger of the selected customer, and
 * prints a dated statement for that customer. Every operation runs through one gate, so
 * initialization, ledger loads and printing run one at a time in the order they queue up. Changing
 * the selected customer starts a ledger reload on its own, without a command.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.ViewModels.Customers;

public partial class CustomerLedgerViewModel : ObservableObject
{
    private readonly ICustomerApiClient _customerApi;
    private readonly Services.IA4InvoicePrintService? _a4Print;
    /// <summary>
    /// The gate has a single slot, so any operation that starts while another is running waits for
    /// it to release rather than running alongside it.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ObservableCollection<CustomerListItemDto> CustomerOptions { get; } = new();
    public ObservableCollection<CustomerLedgerEntryDto> Entries { get; } = new();

    [ObservableProperty] private CustomerListItemDto? selectedCustomer;
    [ObservableProperty] private decimal openingBalance;
    [ObservableProperty] private decimal currentBalance;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    [ObservableProperty] private DateTime statementFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime statementTo = DateTime.Today;

    public CustomerLedgerViewModel(ICustomerApiClient customerApi, Services.IA4InvoicePrintService? a4Print = null)
    {
        _customerApi = customerApi;
        _a4Print = a4Print;
        // The constructor does not await this task; InitializeAsync catches its own exceptions and
        // reports them through StatusMessage.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private Task PrintStatementAsync() => RunExclusiveAsync(async () =>
    {
        // The command does nothing, and shows no message, when no customer is selected or no print
        // service was supplied.
        if (SelectedCustomer is null || _a4Print is null) return;
        if (StatementTo < StatementFrom)
        {
            StatusMessage = "The statement's end date is before its start date.";
            return;
        }

        try
        {
            StatusMessage = null;
            await _a4Print.ShowCustomerStatementAsync(SelectedCustomer.Id, StatementFrom, StatementTo).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "The statement could not be printed: " + ex.Message;
        }
    });

    private async Task InitializeAsync()
    {
        try
        {
            System.Collections.Generic.List<CustomerListItemDto> customers = await _customerApi.SearchAsync(null);
            CustomerOptions.Clear();
            foreach (CustomerListItemDto c in customers) CustomerOptions.Add(c);
            // Setting the selection runs OnSelectedCustomerChanged while this method still holds
            // the gate. That queued load is not awaited, so it cannot deadlock, and it runs once
            // initialization releases the gate.
            SelectedCustomer = CustomerOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load customers: " + ex.Message + " - press Refresh to try again.";
        }
    }

    /// <summary>
    /// Each change of selection, including a change to null, queues a load. LoadCoreAsync returns
    /// at once when the selection is null.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerListItemDto? value) => _ = RunExclusiveAsync(LoadCoreAsync);

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        if (SelectedCustomer is null) return;
        IsBusy = true;
        try
        {
            CustomerLedgerDto? ledger = await _customerApi.GetLedgerAsync(SelectedCustomer.Id);
            // A null ledger clears the previous customer's entries and balances from the screen.
            if (ledger is null) { Entries.Clear(); OpeningBalance = 0; CurrentBalance = 0; return; }
            OpeningBalance = ledger.OpeningBalance;
            CurrentBalance = ledger.CurrentBalance;
            Entries.Clear();
            foreach (CustomerLedgerEntryDto e in ledger.Entries) Entries.Add(e);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load this customer's ledger: " + ex.Message;
        }
        finally
        {
            // IsBusy is cleared even after a null-ledger return or a failed request.
            IsBusy = false;
        }
    }
}
