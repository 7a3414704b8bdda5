using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class SupplierLedgerViewModel : ObservableObject
{
    private readonly ISupplierApiClient _supplierApi;
    // Optional: when no print service is supplied, printing a statement does nothing.
    private readonly IA4InvoicePrintService? _a4Print;

    public ObservableCollection<SupplierListItemDto> SupplierOptions { get; } = [];

    [ObservableProperty]
    private SupplierListItemDto? _selectedSupplier;

    public ObservableCollection<SupplierLedgerEntryDto> Entries { get; } = [];

    [ObservableProperty]
    private decimal _openingBalance;

    [ObservableProperty]
    private decimal _currentBalance;

    // This supplier's statement of account starts, by default, on the first day of this month.
    [ObservableProperty]
    private DateTime _statementFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime _statementTo = DateTime.Today;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    // Every operation this screen runs - the supplier list, loading a supplier's ledger (on a
    // selection change or the Refresh button), printing a statement - is held behind this one gate
    // for the whole of its run, so none of them overlap.
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public SupplierLedgerViewModel(ISupplierApiClient supplierApi, IA4InvoicePrintService? a4Print = null)
    {
        _supplierApi = supplierApi;
        _a4Print = a4Print;
        // Not awaited, since constructors can't be; the gate still makes any load or print wait
        // for the supplier list.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            // Released in finally so a throwing operation can't leave the gate held and block
            // every later command.
            _dbGate.Release();
        }
    }

    // Prints this supplier's statement for the date range above, holding the gate so a refresh
    // can't run at the same time.
    [RelayCommand]
    private Task PrintStatementAsync() => RunExclusiveAsync(async () =>
    {
        if (SelectedSupplier is null || _a4Print is null)
        {
            return;
        }

        // Equal dates pass, giving a one-day statement.
        if (StatementTo < StatementFrom)
        {
            StatusMessage = "The statement's end date is before its start date.";
            return;
        }

        try
        {
            // Cleared before printing so an earlier error doesn't stay shown after a successful
            // print.
            StatusMessage = null;
            await _a4Print.ShowSupplierStatementAsync(SelectedSupplier.Id, StatementFrom, StatementTo);
        }
        catch (Exception ex)
        {
            StatusMessage = $"The statement could not be printed: {ex.Message}";
        }
    });

    private async Task InitializeAsync()
    {
        try
        {
            var suppliers = await _supplierApi.SearchAsync();
            // Cleared first so a retry after a failed or partial load doesn't list suppliers
            // twice.
            SupplierOptions.Clear();
            foreach (var supplier in suppliers)
                SupplierOptions.Add(supplier);
            // An empty list gives null, so LoadCoreAsync returns at once and no ledger loads.
            SelectedSupplier = SupplierOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load suppliers: {ex.Message} - press Refresh to try again.";
        }
    }

    /// <summary>
    /// Discarded rather than awaited because this fires while InitializeAsync already holds the
    /// non-reentrant gate; the load queues and runs once that release happens.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierListItemDto? value) => _ = RunExclusiveAsync(LoadCoreAsync);

    [RelayCommand]
    private Task LoadAsync() => RunExclusiveAsync(() => SupplierOptions.Count == 0 ? InitializeAsync() : LoadCoreAsync());

    // Runs only while already holding _dbGate (see LoadAsync above / OnSelectedSupplierChanged,
    // which take it first).
    private async Task LoadCoreAsync()
    {
        if (SelectedSupplier is null)
        {
            return;
        }

        // Set only once a supplier is known; finally resets it on every path, including errors.
        IsBusy = true;
        try
        {
            var ledger = await _supplierApi.GetLedgerAsync(SelectedSupplier.Id);
            if (ledger is null)
            {
                // A null ledger leaves the balances, entries and status message exactly as they
                // were.
                return;
            }

            OpeningBalance = ledger.OpeningBalance;
            CurrentBalance = ledger.CurrentBalance;
            // Balances and entries are replaced together only after a successful fetch, so a
            // failed call never shows a half-updated ledger.
            Entries.Clear();
            foreach (var entry in ledger.Entries)
                Entries.Add(entry);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load this supplier's ledger: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
