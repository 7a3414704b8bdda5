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

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseReturnViewModel : ObservableObject
{
    private readonly IPurchaseReturnApiClient _returnApi;
    private readonly PermissionContext _permissions;
    private readonly IA4InvoicePrintService? _a4Print;
    private readonly IAccountingApiClient? _accountingApi;
    /// <summary>The bank-account selector that shows only when <b>Bank</b> or <b>Cheque</b> refund is chosen,
    /// same as the Customer Return screen.</summary>
    public BankAccountChoice BankChoice { get; } = new();
    private bool _bankAccountsLoaded;
    /// <summary>
    /// Every API call in this class waits here first, so a list refresh, an open, a lookup, a print
    /// and a post never overlap. A method that takes the gate must not call another gated method
    /// before it releases, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1); // one DB query at a time (DbContext isn't thread-safe)
    private CancellationTokenSource? _searchDelay;

    // ---- Recent purchases list (opens instantly, no barcode needed) ----
    [ObservableProperty] private ReturnablePurchaseInvoiceDto? _selectedListInvoice;
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private string? _listSummary;

    public ObservableCollection<ReturnablePurchaseInvoiceDto> Invoices { get; } = [];

    /// <summary>Live search across the loaded range - invoice no, supplier, supplier invoice no, product, remarks.</summary>
    [ObservableProperty] private string searchText = string.Empty;

    // ---- Original Purchase Info ----
    [ObservableProperty] private int? _originalInvoiceId;
    [ObservableProperty] private string? _originalInvoiceNo;
    [ObservableProperty] private DateTime? _originalInvoiceDate;
    [ObservableProperty] private string? _supplierName;
    [ObservableProperty] private string? _supplierBillNo;
    [ObservableProperty] private decimal _originalTotal;
    [ObservableProperty] private string? _originalPaymentMode;

    // ---- Return Items ----
    public ObservableCollection<PurchaseReturnLineViewModel> ReturnLines { get; } = [];

    // ---- Return Details ----
    [ObservableProperty] private string lookupInput = string.Empty;
    [ObservableProperty] private string returnReason = "Damaged Items";
    [ObservableProperty] private string refundMode = "CreditNote";
    [ObservableProperty] private string? remarks;

    // ---- UI State ----
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool invoiceLoaded;

    /// <summary>Bumps once on a wrong scan / bad entry so the input shakes and beeps.</summary>
    [ObservableProperty] private int shakeSignal;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrintLastDebitNoteCommand))]
    private int? lastReturnId;
    public ObservableCollection<PurchaseReturnSummaryDto> EarlierReturns { get; } = [];

    public PurchaseReturnViewModel(IPurchaseReturnApiClient returnApi, PermissionContext permissions,
        IA4InvoicePrintService? a4Print = null, IAccountingApiClient? accountingApi = null)
    {
        _accountingApi = accountingApi;
        _returnApi = returnApi;
        _permissions = permissions;
        _a4Print = a4Print;
        var today = DateTime.Today;
        _fromDate = new DateTime(today.Year, today.Month, 1);   // this month - quick over a period
        _toDate = today;
        // Fire-and-forget initial load for the current month. Errors are caught inside and shown
        // in ListSummary.
        _ = RefreshListAsync();
    }

    private async Task LoadBankAccountsAsync()
    {
        if (_accountingApi is null) return;
        await _dbGate.WaitAsync();
        try
        {
            // The flag is checked inside the gate, so two quick refund-mode changes start only one
            // fetch. The flag stays false on failure, so the next switch to a bank mode tries
            // again.
            if (_bankAccountsLoaded) return;   // guard re-entry while the fetch is in flight
            await BankChoice.LoadAsync(_accountingApi);
            _bankAccountsLoaded = true;
            // Re-applied after loading because the refund mode may have changed while the accounts
            // were being fetched.
            BankChoice.SetMode(RefundMode);
        }
        catch { /* offline or unauthorised - the cash / credit note options still work */ }
        finally { _dbGate.Release(); }
    }

    // ---------------- Recent purchases: the list is the primary path ----------------

    /// <summary>Coalesces filter/date changes: quick typing or date-clicking triggers ONE load, and only the
    /// latest result lands - the same pattern as product search, so the DB context isn't hit mid-enumeration.</summary>
    private void QueueRefresh()
    {
        // Each new keystroke or date change cancels the pending delay, so only the last change
        // within 300 ms reaches RefreshListAsync.
        _searchDelay?.Cancel();
        var cts = _searchDelay = new CancellationTokenSource();
        // The continuation runs on the UI context, so the refresh may touch the observable
        // collections directly.
        _ = Task.Delay(300, cts.Token).ContinueWith(async t =>
        {
            if (!t.IsCanceled) await RefreshListAsync();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    partial void OnFromDateChanged(DateTime value) => QueueRefresh();
    partial void OnToDateChanged(DateTime value) => QueueRefresh();

    partial void OnSearchTextChanged(string value) => QueueRefresh();

    [RelayCommand]
    private async Task RefreshListAsync()
    {
        // A reversed range is answered without calling the API and without taking the gate.
        if (ToDate < FromDate)
        {
            ListSummary = "The 'To' date is before the 'From' date.";
            Invoices.Clear();
            return;
        }
        await _dbGate.WaitAsync();
        IsSearching = true;
        try
        {
            var query = SearchText;   // capture: drop results if the user kept typing meanwhile
            var list = await _returnApi.SearchInvoicesAsync(FromDate, ToDate, query);
            // The search text is read again after the await; if the user typed more while this
            // call ran, these results are dropped and the list and summary keep their previous
            // state.
            if (query != SearchText) return;   // superseded - a newer search is (or will be) in flight

            Invoices.Clear();
            foreach (var inv in list) Invoices.Add(inv);

            // Arm the first row so Enter opens it - same convention as the Sales Return list.
            SelectedListInvoice = Invoices.FirstOrDefault();

            ListSummary = list.Count == 0
                ? (string.IsNullOrWhiteSpace(query)
                    ? "No purchases in this period."
                    : $"Nothing matches \"{query.Trim()}\" in this period - widen the dates, or press Enter to search all purchases by number/barcode.")
                : $"{list.Count}{(list.Count >= 500 ? "+" : "")} purchase(s) · {Converters.CurrencyDisplay.Symbol} {list.Sum(r => r.TotalAmount):N2}";
        }
        catch (Exception ex) { ListSummary = "Could not load purchases: " + ex.Message; }
        finally
        {
            IsSearching = false;
            _dbGate.Release();
        }
    }

    /// <summary>Today / Week / Month quick-range buttons.</summary>
    [RelayCommand]
    private void SetRange(string range)
    {
        var today = DateTime.Today;
        (FromDate, ToDate) = range switch
        {
            "Today" => (today, today),
            "Week" => (today.AddDays(-6), today),
            "LastMonth" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                            new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            _ => (new DateTime(today.Year, today.Month, 1), today),   // "Month"
        };
    }

    /// <summary>Opens a purchase straight from the list - the normal, no-barcode return entry point.</summary>
    [RelayCommand]
    private async Task OpenInvoiceAsync(ReturnablePurchaseInvoiceDto? invoice)
    {
        invoice ??= SelectedListInvoice;
        if (invoice is null) return;
        await _dbGate.WaitAsync();
        IsBusy = true;
        try
        {
            var result = await _returnApi.LookupByInvoiceNoAsync(invoice.InvoiceNo);
            // The open uses only the invoice number from the list row; the row is only a pointer,
            // and the lines come fresh from the lookup.
            if (result is null) { StatusMessage = $"Purchase {invoice.InvoiceNo} could not be loaded."; ShakeSignal++; return; }
            LoadInvoice(result);
            if (invoice.IsFullyReturned) StatusMessage = "Everything on this purchase has already been returned.";
        }
        catch (Exception ex) { StatusMessage = "Could not open the purchase: " + ex.Message; ShakeSignal++; }
        finally
        {
            IsBusy = false;
            _dbGate.Release();
        }

        // Earlier returns load only after the gate is released above, because
        // LoadEarlierReturnsAsync takes the same gate.
        await LoadEarlierReturnsAsync(OriginalInvoiceId);
    }

    /// <summary>Enter in the search box: open on an exact invoice-no / reference match, the lone result, or - when
    /// the typed text is a barcode / SKU with nothing in this period - fall back to the barcode lookup, so one box
    /// handles all three.</summary>
    public async Task SearchEnterAsync()
    {
        // Cancels any pending delayed refresh so it does not run again after this direct one.
        _searchDelay?.Cancel();
        await RefreshListAsync();
        var typed = SearchText.Trim();
        if (typed.Length == 0) return;

        var exact = Invoices.FirstOrDefault(i =>
            i.InvoiceNo.Equals(typed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.ReferenceNo, typed, StringComparison.OrdinalIgnoreCase));

        // An exact number or reference match wins over a lone result. With several rows and no
        // exact match, nothing opens and the user picks from the list.
        if (exact is not null || Invoices.Count == 1)
            await OpenInvoiceAsync(exact ?? Invoices[0]);
        else if (Invoices.Count == 0)
        {
            // The barcode fallback runs only when the period shows nothing, so text that matches
            // purchases in the range is never sent to the barcode lookup.
            LookupInput = typed;
            await LookupAsync();     // barcode / product-code fallback across ALL purchases
        }
    }

    // ---------------- Calculations ----------------

    public decimal TotalReturnAmount => ReturnLines.Sum(l => l.Amount);

    public int TotalReturnItems => ReturnLines.Count(l => l.ReturnQty > 0);

    private void RecalculateTotal()
    {
        OnPropertyChanged(nameof(TotalReturnAmount));
        OnPropertyChanged(nameof(TotalReturnItems));
    }

    // ---------------- Commands ----------------

    [RelayCommand]
    private async Task LookupAsync()
    {
        // Lets the one search box feed this command when the separate lookup field is empty.
        if (string.IsNullOrWhiteSpace(LookupInput)) LookupInput = SearchText;
        var input = LookupInput.Trim();
        if (string.IsNullOrEmpty(input)) return;

        await _dbGate.WaitAsync();
        IsBusy = true;
        StatusMessage = null;

        try
        {
            var result = await _returnApi.LookupByInvoiceNoAsync(input);
            // The invoice number is tried first; the barcode lookup runs only when that returns
            // null.
            result ??= await _returnApi.LookupByBarcodeAsync(input);

            if (result is null)
            {
                StatusMessage = $"No purchase found for \"{input}\".";
                InvoiceLoaded = false;
                ShakeSignal++;   // nudge + error tone
                return;
            }

            LoadInvoice(result);
        }
        catch (Exception ex) { StatusMessage = "Lookup failed: " + ex.Message; InvoiceLoaded = false; ShakeSignal++; }
        finally
        {
            IsBusy = false;
            _dbGate.Release();
        }

        // Runs outside the try block, so it also runs when the lookup failed; OriginalInvoiceId
        // then still holds whatever was loaded before, or null, which just clears the table.
        await LoadEarlierReturnsAsync(OriginalInvoiceId);
    }

    /// <summary>Populates the header + lines from a resolved original purchase (either entry path).</summary>
    private void LoadInvoice(OriginalPurchaseInvoiceLookupDto result)
    {
        OriginalInvoiceId = result.PurchaseInvoiceId;
        OriginalInvoiceNo = result.InvoiceNo;
        OriginalInvoiceDate = result.InvoiceDate;
        SupplierName = result.SupplierName;
        SupplierBillNo = result.ReferenceNo;
        OriginalTotal = result.TotalAmount;
        OriginalPaymentMode = result.PaymentMode;

        ReturnLines.Clear();
        foreach (var line in result.Lines)
        {
            var vm = new PurchaseReturnLineViewModel
            {
                PurchaseInvoiceLineId = line.PurchaseInvoiceLineId,
                ProductName = line.ProductName,
                UnitAbbreviation = line.UnitAbbreviation,
                PurchasedQty = line.PurchasedQty,
                AlreadyReturnedQty = line.AlreadyReturnedQty,
                Rate = line.RefundRate > 0 ? line.RefundRate : line.UnitCost,   // editable, start at the buy price
                BatchNo = line.BatchNo,
                ExpiryDate = line.ExpiryDate,
                Reason = ReturnReason
            };
            // Any property change on a line, not just quantity or rate, re-raises both totals.
            // ClearAll drops the lines without unhooking this handler, and the handler has no
            // effect once the line is gone.
            vm.PropertyChanged += (_, _) => RecalculateTotal();
            ReturnLines.Add(vm);
        }

        InvoiceLoaded = true;
        RecalculateTotal();
        StatusMessage = null;
    }

    private async Task LoadEarlierReturnsAsync(int? invoiceId)
    {
        EarlierReturns.Clear();
        if (invoiceId is not { } id) return;

        await _dbGate.WaitAsync();
        try
        {
            var all = await _returnApi.GetReturnsForInvoiceAsync(id);
            // Partial returns against the same purchase; skipped if another purchase was opened meanwhile.
            foreach (var ret in all)
                if (OriginalInvoiceId == id) EarlierReturns.Add(ret);
        }
        catch { /* best-effort: the return itself doesn't depend on this list */ }
        finally { _dbGate.Release(); }
    }

    /// <summary>Reprints a past debit note from the earlier-returns table.</summary>
    [RelayCommand]
    private Task PrintDebitNoteAsync(PurchaseReturnSummaryDto? earlier) =>
        earlier is null ? Task.CompletedTask : ShowDebitNoteAsync(earlier.Id);

    private bool CanPrintLastDebitNote() => LastReturnId is not null;

    [RelayCommand(CanExecute = nameof(CanPrintLastDebitNote))]
    private Task PrintLastDebitNoteAsync() => ShowDebitNoteAsync(LastReturnId!.Value);

    private async Task ShowDebitNoteAsync(int purchaseReturnId)
    {
        if (_a4Print is null) return;
        await _dbGate.WaitAsync();
        try { await _a4Print.ShowDebitNoteAsync(purchaseReturnId); }
        catch (Exception ex) { StatusMessage = "The debit note could not be printed: " + ex.Message; }
        finally { _dbGate.Release(); }
    }

    [RelayCommand]
    private async Task ProcessReturnAsync()
    {
        if (!_permissions.CanAdd(PermissionModule.Purchase))
        {
            StatusMessage = "You don't have permission to process purchase returns.";
            ShakeSignal++;
            return;
        }

        if (OriginalInvoiceId is null)
        {
            StatusMessage = "Load an invoice first.";
            ShakeSignal++;
            return;
        }

        // Only lines with a positive quantity are sent; zero-quantity lines are left out of the
        // total count and the request.
        var linesToReturn = ReturnLines.Where(l => l.ReturnQty > 0).ToList();
        if (linesToReturn.Count == 0)
        {
            StatusMessage = "Enter a return quantity for at least one item.";
            ShakeSignal++;
            return;
        }

        var symbol = Converters.CurrencyDisplay.Symbol;
        // Every mode other than "Cash", including Bank and Cheque, is described as a debit against
        // the supplier's balance.
        var modeText = RefundMode == "Cash" ? "cash back from the supplier" : "a debit against the supplier's balance";
        var confirm = AppDialog.Show(
            $"Return {linesToReturn.Count} item(s) worth {symbol} {TotalReturnAmount:N2} to {SupplierName} as {modeText}? This cannot be undone.",
            "Process Return", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        await _dbGate.WaitAsync();
        IsBusy = true;

        try
        {
            var dto = new CreatePurchaseReturnDto(
                OriginalInvoiceId.Value,
                ReturnReason,
                RefundMode,
                Remarks,
                linesToReturn.Select(l => new PurchaseReturnLineInputDto(
                    l.PurchaseInvoiceLineId, l.ReturnQty, l.Rate, l.Reason)).ToList(),
                BankChoice.IdFor(RefundMode));

            var result = await _returnApi.CreateReturnAsync(dto);

            // Clearing resets RefundMode to CreditNote, so the result message uses the mode
            // returned by the server instead.
            ClearAll();
            // Set after ClearAll, which leaves it untouched, so the last-debit-note reprint stays
            // available for the new return.
            LastReturnId = result.Id;

            // Success is not announced in a dialog - the debit note can be reprinted via the last-return command.
            StatusMessage = $"Return processed - {result.ReturnNo}. Amount: {symbol} {result.RefundAmount:N2} ({result.RefundMode}).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Return failed: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
            _dbGate.Release();
        }

        // This purchase is now (partially) returned - refresh the list.
        await RefreshListAsync();
    }

    [RelayCommand]
    private void ClearAll()
    {
        LookupInput = string.Empty;
        OriginalInvoiceId = null;
        OriginalInvoiceNo = null;
        OriginalInvoiceDate = null;
        SupplierName = null;
        SupplierBillNo = null;
        OriginalTotal = 0;
        OriginalPaymentMode = null;
        ReturnLines.Clear();
        RefundMode = "CreditNote";
        Remarks = null;
        InvoiceLoaded = false;
        StatusMessage = null;
        EarlierReturns.Clear();
        RecalculateTotal();
    }

    /// <summary>
    /// Bank accounts are fetched only the first time a bank-based mode is picked, not in the
    /// constructor.
    /// </summary>
    partial void OnRefundModeChanged(string value)
    {
        BankChoice.SetMode(value);
        if (!_bankAccountsLoaded && BankAccountChoice.UsesBankAccount(value)) _ = LoadBankAccountsAsync();
    }

    /// <summary>
    /// Only lines whose reason still equals the old header reason follow the new one; a line given
    /// its own reason keeps it.
    /// </summary>
    partial void OnReturnReasonChanged(string oldValue, string newValue)
    {
        // Keep the lines in step with the selector - the one above them - instead of resetting every
        // typed reason. A quantity edit afterwards still overrides just that line.
        foreach (var line in ReturnLines.Where(l => l.Reason == oldValue))
            line.Reason = newValue;
    }
}
