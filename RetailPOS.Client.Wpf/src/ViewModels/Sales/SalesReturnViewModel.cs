/*
 * Drives the sales-return screen: a debounced, date-bounded invoice search fills Invoices, and
 * opening a row or looking up an invoice number or barcode loads its lines into editable
 * ReturnLineViewModel rows. ProcessReturnAsync sends the lines with a quantity above zero as one
 * return, then clears the form and refreshes the list. Every API call is serialised through the
 * single-slot _apiGate, which is not reentrant, so a method holding it must release it before
 * calling another method that takes it. Bank accounts for non-cash refunds load lazily the first
 * time a refund mode that uses one is chosen.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shared;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// Sales Return workspace: pick a date range and browse every invoice over
/// the shared API — filterable by invoice number or barcode, SKU, customer or
/// payment mode — then select one and process its return.
/// </summary>
public partial class SalesReturnViewModel : ObservableObject
{
    private readonly ISalesReturnApiClient _returnApi;
    private readonly PermissionContext _permissions;
    private readonly IDocumentPrintApiClient _documentApi;
    private readonly IA4InvoicePrintService _a4Print;
    /// <summary>
    /// Optional; when it is null the bank-account picker is never loaded.
    /// </summary>
    private readonly IAccountingApiClient? _accountingApi;

    /// <summary>
    /// Set only after a successful load, so a failed load is retried on the next qualifying
    /// refund-mode change.
    /// </summary>
    private bool _bankAccountsLoaded;

    /// <summary>
    /// Receives the current refund mode through SetMode and supplies the MoneyAccountId sent with
    /// each return.
    /// </summary>
    public BankAccountChoice BankChoice { get; } = new();

    public SalesReturnViewModel(
        ISalesReturnApiClient returnApi,
        PermissionContext permissions,
        IDocumentPrintApiClient? documentApi = null,
        IA4InvoicePrintService? a4Print = null,
        IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _returnApi = returnApi;
        _permissions = permissions;
        _documentApi = documentApi!;
        _a4Print = a4Print!;

        // The backing fields are assigned directly, which skips the generated change handlers, so
        // no debounced refresh is queued and the first load is started explicitly below. Field
        // initializers, including _apiGate, have already run by this point.
        var today = DateTime.Today;
        fromDate = new DateTime(today.Year, today.Month, 1);
        toDate = today;
        // Fire-and-forget; its errors are caught inside and shown in ListSummary.
        _ = RefreshListAsync();
    }

    /// <summary>
    /// Loads the bank accounts at most once, even when several refund-mode changes race, because
    /// the flag is re-checked while the gate is held.
    /// </summary>
    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _apiGate.WaitAsync();
        try
        {
            if (_bankAccountsLoaded) return;
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // Reapplies the current refund mode, which may have changed while the accounts were
            // loading.
            BankChoice.SetMode(RefundMode);
        }
        catch { /* picker stays hidden — refunds fall back to unposted */ }
        finally { _apiGate.Release(); }
    }

    // ------------------------------------------------------------------
    // Invoice search list
    // ------------------------------------------------------------------
    public ObservableCollection<ReturnableInvoiceDto> Invoices { get; } = new();

    [ObservableProperty] private ReturnableInvoiceDto? selectedListInvoice;
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool isSearching;
    [ObservableProperty] private string? listSummary;

    /// <summary>
    /// Token for the pending debounce delay; each new change cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _searchDelay;

    partial void OnFromDateChanged(DateTime value) => QueueRefresh();
    partial void OnToDateChanged(DateTime value) => QueueRefresh();
    partial void OnSearchTextChanged(string value) => QueueRefresh();

    /// <summary>Quick buttons: Today / Week / Month / Last Month.</summary>
    [RelayCommand]
    private void SetRange(string range)
    {
        // Examples for 15 March: Week gives 9–15 March (seven days inclusive), and LastMonth gives
        // 1 March minus one month through 1 March minus one day, i.e. all of February. Any
        // unrecognised string gives month-to-date. Setting both dates queues two refreshes, but
        // the second cancels the first.
        var today = DateTime.Today;
        (FromDate, ToDate) = range switch
        {
            "Today" => (today, today),
            "Week" => (today.AddDays(-6), today),
            "LastMonth" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                            new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            _ => (new DateTime(today.Year, today.Month, 1), today)
        };
    }

    /// <summary>
    /// Debounce typing/date changes so the list isn't re-queried per keystroke.
    /// </summary>
    private void QueueRefresh()
    {
        // Typing "abc" quickly cancels the delays for "a" and "ab", so only one refresh runs, 300
        // ms after the last keystroke.
        _searchDelay?.Cancel();
        var cts = _searchDelay = new CancellationTokenSource();
        // ContinueWith runs even when the delay is cancelled, so the IsCanceled check is what
        // stops superseded refreshes. The continuation runs on the UI context because it updates
        // bound collections.
        Task.Delay(300, cts.Token).ContinueWith(
            async t => { if (!t.IsCanceled) await RefreshListAsync(); },
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    [RelayCommand]
    private async Task RefreshListAsync()
    {
        // A reversed range clears the list without calling the API, which leaves Invoices empty
        // for SearchEnterAsync.
        if (ToDate < FromDate)
        {
            ListSummary = "The 'To' date is before the 'From' date.";
            Invoices.Clear();
            return;
        }

        // _apiGate serialises API calls; the search settles for 300 ms
        // (QueueRefresh) before any call goes out.
        await _apiGate.WaitAsync();
        IsSearching = true;
        try
        {
            var query = SearchText;                   // stale-result guard
            var found = await _returnApi.SearchInvoicesAsync(FromDate, ToDate, query);
            // On a mismatch the list keeps its old rows, and the newer queued refresh fills it.
            if (query != SearchText) return;          // superseded while loading

            Invoices.Clear();
            foreach (var i in found) Invoices.Add(i);
            SelectedListInvoice = Invoices.FirstOrDefault();

            // A count of 500 or more is shown with a trailing "+", for example "500+ invoice(s)",
            // followed by the NetTotal sum formatted to two decimals.
            ListSummary = found.Count > 0
                ? $"{found.Count}{(found.Count >= 500 ? "+" : "")} invoice(s) · "
                  + $"{CurrencyDisplay.Symbol} {found.Sum(r => r.NetTotal):N2}"
                : string.IsNullOrWhiteSpace(query)
                    ? "No sales in this period."
                    : $"Nothing matches \"{query.Trim()}\" in this period - "
                      + "widen the dates, or press Enter to search all invoices by number/barcode.";
        }
        catch (Exception ex)
        {
            ListSummary = "Could not load invoices: " + ex.Message;
        }
        finally
        {
            IsSearching = false;
            _apiGate.Release();
        }
    }

    /// <summary>Open the invoice highlighted in the list (Enter / click).</summary>
    [RelayCommand]
    private async Task OpenInvoiceAsync(ReturnableInvoiceDto? invoice)
    {
        // A null argument from the Enter key or a bare click falls back to the highlighted row.
        invoice ??= SelectedListInvoice;
        if (invoice is null) return;

        // Reload by invoice number so the return lines always reflect the
        // current quantities (a row may have gone stale since the search).
        await _apiGate.WaitAsync();
        IsBusy = true;
        try
        {
            var result = await _returnApi.LookupByInvoiceNoAsync(invoice.InvoiceNo);
            if (result is null)
            {
                StatusMessage = $"Invoice {invoice.InvoiceNo} could not be loaded.";
                return;
            }
            LoadInvoice(result);
            // The fully-returned flag comes from the list row, and it is set after LoadInvoice
            // because LoadInvoice clears StatusMessage.
            if (invoice.IsFullyReturned)
                StatusMessage = "Everything on this invoice has already been returned.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the invoice: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            _apiGate.Release();
        }
    }

    /// <summary>
    /// Enter in the search box. The shown list is a 500-row window: Enter
    /// opens a visible invoice directly; with one match it's opened;
    /// otherwise the box runs a full-history barcode/invoice-number lookup so
    /// an invoice outside the window is never out of reach.
    /// </summary>
    public async Task SearchEnterAsync()
    {
        // Cancels any pending debounce so the same refresh is not run a second time after this
        // awaited one.
        _searchDelay?.Cancel();
        await RefreshListAsync();

        var query = SearchText.Trim();
        if (query.Length == 0) return;

        // The invoice-number match ignores case. If several rows remain and none matches exactly,
        // Enter leaves the list as it is.
        var exact = Invoices.FirstOrDefault(
            i => i.InvoiceNo.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (exact is not null || Invoices.Count == 1)
        {
            await OpenInvoiceAsync(exact ?? Invoices[0]);
            return;
        }

        // An empty list sends the text to the full-history lookup, which tries the invoice number
        // and then the barcode.
        if (Invoices.Count == 0)
        {
            LookupInput = query;
            await LookupAsync();
        }
    }

    // ------------------------------------------------------------------
    // Selected invoice + return lines
    // ------------------------------------------------------------------

    public decimal TotalReturnAmount => ReturnLines.Sum(l => l.Amount);
    /// <summary>
    /// A line counts only when its return quantity is above zero. Both totals are computed on read,
    /// so RecalculateTotals must raise their change notifications.
    /// </summary>
    public int TotalReturnItems => ReturnLines.Count(l => l.ReturnQty > 0);

    /// <summary>
    /// Invoice number or barcode to look up; falls back to the search box text.
    /// </summary>
    [ObservableProperty] private string lookupInput = string.Empty;

    public ObservableCollection<ReturnLineViewModel> ReturnLines { get; } = new();

    [ObservableProperty] private int? originalInvoiceId;
    [ObservableProperty] private string? originalInvoiceNo;
    [ObservableProperty] private DateTime? originalInvoiceDate;
    [ObservableProperty] private string? customerName;
    [ObservableProperty] private decimal originalTotal;
    [ObservableProperty] private string? originalPaymentMode;
    /// <summary>
    /// Changing this runs OnRefundModeChanged, which can also trigger the bank-account load.
    /// </summary>
    [ObservableProperty] private string refundMode = "Cash";
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    /// <summary>True once an invoice is loaded — gates the return section.</summary>
    [ObservableProperty] private bool invoiceLoaded;

    /// <summary>Returns already recorded against the loaded invoice.</summary>
    public ObservableCollection<SalesReturnSummaryDto> EarlierReturns { get; } = new();

    /// <summary>Id of the last return processed — gates "Print Again".</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintLastCreditNoteCommand))]
    private int? lastReturnId;

    // Shares the system API client: a lookup and an in-flight return on the
    // same single-consumer client must never overlap.
    private readonly SemaphoreSlim _apiGate = new(1, 1);

    /// <summary>
    /// Falls back to the search box text when the lookup box is blank. The barcode lookup runs only
    /// when the invoice-number lookup returns null.
    /// </summary>
    [RelayCommand]
    private async Task LookupAsync()
    {
        if (string.IsNullOrWhiteSpace(LookupInput)) LookupInput = SearchText;
        var text = LookupInput.Trim();
        if (string.IsNullOrEmpty(text)) return;

        await _apiGate.WaitAsync();
        IsBusy = true;
        StatusMessage = null;
        try
        {
            // Try the invoice number first, then the barcode.
            var result = await _returnApi.LookupByInvoiceNoAsync(text)
                         ?? await _returnApi.LookupByBarcodeAsync(text);
            // Not found marks no invoice as loaded but leaves the previous lines in place, while
            // an exception changes only the status message.
            if (result is null)
            {
                StatusMessage = $"No completed invoice found for \"{text}\".";
                InvoiceLoaded = false;
                return;
            }
            LoadInvoice(result);
        }
        catch (Exception ex)
        {
            StatusMessage = "Lookup failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            _apiGate.Release();
        }
    }

    /// <summary>Binds a looked-up invoice into the editable return lines.</summary>
    private void LoadInvoice(OriginalInvoiceLookupDto result)
    {
        // Fills the invoice header fields and rebuilds ReturnLines from the DTO lines.
        OriginalInvoiceId = result.InvoiceId;
        OriginalInvoiceNo = result.InvoiceNo;
        OriginalInvoiceDate = result.InvoiceDate;
        CustomerName = result.CustomerName;
        OriginalTotal = result.TotalAmount;
        OriginalPaymentMode = result.PaymentMode;
        ReturnLines.Clear();
        foreach (var line in result.Lines)
        {
            var vm = new ReturnLineViewModel
            {
                SalesInvoiceLineId = line.SalesInvoiceLineId,
                ProductName = line.ProductName,
                UnitAbbreviation = line.UnitAbbreviation,
                SoldQty = line.SoldQty,
                AlreadyReturnedQty = line.AlreadyReturnedQty,
                UnitPrice = line.UnitPrice,
                TaxPct = line.TaxPct,
                RefundRate = line.RefundRate
            };
            // Any edit on a line, such as its return quantity, re-raises the totals so the summary
            // follows typing.
            vm.PropertyChanged += (_, _) => RecalculateTotals();
            ReturnLines.Add(vm);
        }
        InvoiceLoaded = true;
        RecalculateTotals();
        StatusMessage = null;
        // Not awaited: the caller still holds _apiGate, so this call waits on the gate until the
        // caller releases it. Awaiting it here would deadlock.
        _ = LoadEarlierReturnsAsync(result.InvoiceId);
    }

    /// <summary>
    /// Shows the loaded invoice's earlier returns (each with its own
    /// reprint action).
    /// </summary>
    private async Task LoadEarlierReturnsAsync(int invoiceId)
    {
        // Cleared before the gate wait so the previous invoice's returns disappear at once.
        // Without a document client the section stays empty.
        EarlierReturns.Clear();
        if (_documentApi is null) return;
        await _apiGate.WaitAsync();
        try
        {
            // Results are added only while the same invoice is still loaded, so a reply that
            // arrives after another invoice is loaded or the form is cleared is dropped.
            var returns = await _documentApi.GetReturnsForInvoiceAsync(invoiceId);
            foreach (var r in returns)
                if (OriginalInvoiceId == invoiceId) EarlierReturns.Add(r);
        }
        catch { /* section simply stays empty */ }
        finally { _apiGate.Release(); }
    }

    /// <summary>
    /// Reprints one row of the earlier-returns list; a null row does nothing.
    /// </summary>
    [RelayCommand]
    private Task PrintCreditNoteAsync(SalesReturnSummaryDto? earlier) =>
        earlier is null ? Task.CompletedTask : ShowCreditNoteAsync(earlier.Id);

    /// <summary>
    /// Re-evaluated whenever LastReturnId changes, through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanPrintLastCreditNote() => LastReturnId.HasValue;

    [RelayCommand(CanExecute = nameof(CanPrintLastCreditNote))]
    private Task PrintLastCreditNoteAsync() => ShowCreditNoteAsync(LastReturnId!.Value);

    private async Task ShowCreditNoteAsync(int salesReturnId)
    {
        // Without an A4 print service, printing does nothing.
        if (_a4Print is null) return;
        try { await _a4Print.ShowCreditNoteAsync(salesReturnId); }
        catch (Exception ex) { StatusMessage = "The credit note could not be printed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task ProcessReturnAsync()
    {
        // Checked in order: permission, loaded invoice, at least one quantity, then the user's
        // confirmation. Each failure stops before the gate is taken.
        if (!_permissions.CanAdd(PermissionModule.SalesReturn)) { StatusMessage = "You don't have permission to process sales returns."; return; }
        if (OriginalInvoiceId is null) { StatusMessage = "Load an invoice first."; return; }

        var lines = ReturnLines.Where(l => l.ReturnQty > 0).ToList();
        if (lines.Count == 0) { StatusMessage = "Enter a return quantity for at least one item."; return; }

        var confirm = AppDialog.Show(
            $"Process a return of {CurrencyDisplay.Symbol} {TotalReturnAmount:N2} for {lines.Count} item(s) via {RefundMode}? This cannot be undone.",
            "Process Return", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        await _apiGate.WaitAsync();
        var gateHeld = true;
        IsBusy = true;
        try
        {
            var request = new CreateSalesReturnDto(
                OriginalInvoiceId.Value,
                RefundMode,
                Notes,
                Lines: lines.Select(l => new SalesReturnLineInputDto(
                    l.SalesInvoiceLineId, l.ReturnQty, l.Reason)).ToList(),
                MoneyAccountId: BankChoice.IdFor(RefundMode));

            // MoneyAccountId comes from the bank choice for the current refund mode.
            var result = await _returnApi.CreateReturnAsync(request);
            // Released before the refresh below because RefreshListAsync takes the gate itself,
            // and the semaphore is not reentrant.
            _apiGate.Release();
            gateHeld = false;

            // Runs before LastReturnId and the status are set because ClearAll resets
            // StatusMessage. LastReturnId is untouched by ClearAll, so Print Again remains
            // available.
            ClearAll();
            LastReturnId = result.Id;
            StatusMessage = $"Return processed — {result.ReturnNo}. Refund amount: {CurrencyDisplay.Symbol} {result.RefundAmount:N2} ({result.RefundMode}).";
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Return failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // The flag prevents a second release after the early one, which would exceed the
            // semaphore's maximum count of one and throw.
            if (gateHeld) _apiGate.Release();
        }
    }

    [RelayCommand]
    private void ClearAll()
    {
        LookupInput = string.Empty;
        OriginalInvoiceId = null;
        OriginalInvoiceNo = null;
        CustomerName = null;
        OriginalTotal = 0;
        ReturnLines.Clear();
        // Resetting the mode also resets the bank choice through OnRefundModeChanged.
        RefundMode = "Cash";
        Notes = null;
        InvoiceLoaded = false;
        StatusMessage = null;
        EarlierReturns.Clear();
        RecalculateTotals();
    }

    /// <summary>
    /// Raises change notifications only, since both totals are computed from ReturnLines on each
    /// read.
    /// </summary>
    private void RecalculateTotals()
    {
        OnPropertyChanged(nameof(TotalReturnAmount));
        OnPropertyChanged(nameof(TotalReturnItems));
    }

    partial void OnRefundModeChanged(string value)
    {
        BankChoice.SetMode(value);
        // The flag is checked here as well as under the gate, so once the accounts are loaded,
        // later mode changes skip the async call entirely.
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value))
            _ = LoadBankAccountsAsync();
    }
}
