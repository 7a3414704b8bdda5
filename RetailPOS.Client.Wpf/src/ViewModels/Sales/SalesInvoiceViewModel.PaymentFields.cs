using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Infrastructure;
using RetailPOS.Reporting;
using RetailPOS.Reporting.Templates;
using DomainInvoice = RetailPOS.Domain.Entities.SalesInvoice;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// POS sales invoice view model — cart, pricing, and save logic.
/// </summary>
public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    // ── Discount mode/value ──────────────────────────────────────────────────
#if LEGACY_DUPLICATE
    [ObservableProperty] private bool _isDiscountModePercent;
    [ObservableProperty] private decimal _discountPercentInput;

    // ── New properties ───────────────────────────────────────────────────────
    [ObservableProperty] private string _paymentMode = "Cash";
    [ObservableProperty] private decimal _cashReceived;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private bool _showNoteEntry;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _terminalDisplay = "Terminal: ?";
    [ObservableProperty] private string _cashierDisplay = "Cashier: ?";
    [ObservableProperty] private string _currentDateTimeDisplay = "";
    [ObservableProperty] private int _heldOrderCount;
    [ObservableProperty] private decimal _todayTotalSales;
    [ObservableProperty] private int    _todayOrderCount;
    [ObservableProperty] private decimal _todayTotalDiscount;
    [ObservableProperty] private decimal _todayTotalTax;
    [ObservableProperty] private decimal _todayNetSales;
    [ObservableProperty] private decimal _todayAverageOrder;
    [ObservableProperty] private string  _prescriptionSearchText = string.Empty;
    [ObservableProperty] private int?    _loadedPrescriptionId;
    [ObservableProperty] private string  _loadedPrescriptionPatientName = string.Empty;
    [ObservableProperty] private bool _isBusy;
    // Increment to trigger shake animation on the list box
    [ObservableProperty] private int _shakeSignal;

    // ── WhatsApp / SMS receipt ────────────────────────────────────────────
    [ObservableProperty] private bool _sendWhatsAppReceipt;
    [ObservableProperty] private bool _sendSmsReceipt;
    [ObservableProperty] private string? _customerPhoneForReceipt;

    // ── Shift state ──────────────────────────────────────────────────────────
    [ObservableProperty] private int? _openShiftId;
    [ObservableProperty] private decimal _openingCashInput;
    [ObservableProperty] private bool _needsShiftOpen;
    /// <summary>
    /// The A4 and delivery-note print commands re-check CanExecute whenever the last completed
    /// invoice changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintA4Command), nameof(PrintDeliveryNoteCommand))]
    private int? _lastCompletedInvoiceId;
#endif

    /// <summary>
    /// NextInvoiceNoDisplay is derived from NextInvoiceNo and has to be raised by hand.
    /// </summary>
    partial void OnNextInvoiceNoChanged(string value)
    {
        OnPropertyChanged(nameof(NextInvoiceNoDisplay));
    }
#if LEGACY_DUPLICATE
    [ObservableProperty] private string? _priceLevel;       // null = not yet loaded
    [ObservableProperty] private string _splitSummary = string.Empty;
#endif
    [ObservableProperty] private CartLineViewModel? _selectedCartLine;

    // ── Customer auto-complete ────────────────────────────────────────────────
#if LEGACY_DUPLICATE
    [ObservableProperty]
    private string _customerSearchText = string.Empty;

    [ObservableProperty]
    private RetailPOS.Application.DTOs.CustomerListItemDto? _customerPick;
#endif

    partial void OnCustomerSearchTextChanged(string value)
    {
        // Changes made while the pick is being synced must not start a new filter.
        if (_syncingCustomerPick) return;
        // Skip filtering when the text already matches the picked customer's name, so showing the
        // selection does not reopen or narrow the list.
        if (CustomerPick is not null && value == CustomerPick.Name) return;
        FilterCustomers(value);
    }

    partial void OnCustomerPickChanged(RetailPOS.Application.DTOs.CustomerListItemDto? value)
    {
        // A null pick is ignored, so clearing the search box keeps the current SelectedCustomer.
        if (_syncingCustomerPick || value is null) return;
        // The reference check avoids reassigning the same instance.
        if (!ReferenceEquals(value, SelectedCustomer))
            SelectedCustomer = value;
    }

    // ── Visual / Grid POS mode ────────────────────────────────────────────────
#if LEGACY_DUPLICATE
    [ObservableProperty]
    private bool _isVisualGridMode;
#endif

    /// <summary>
    /// These computed properties depend on the grid mode and are not raised automatically.
    /// </summary>
    partial void OnIsVisualGridModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ProductRowHeight));
        OnPropertyChanged(nameof(CartRowHeight));
        OnPropertyChanged(nameof(ShowPrescriptionSearch));
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

#if LEGACY_DUPLICATE
    [ObservableProperty] private string _gridSearchText = string.Empty;
#endif

    partial void OnGridSearchTextChanged(string value)
    {
        // Debounce: each keystroke cancels the pending search, so only a pause of 350 ms in typing
        // triggers a reload.
        _gridSearchDelay?.Cancel();
        var cts = _gridSearchDelay = new CancellationTokenSource();
        Task.Delay(350, cts.Token).ContinueWith(t =>
        {
            // A newer keystroke cancelled this delay, so it must not reload.
            if (t.IsCanceled) return;
            // The delay continues on the thread pool, so the reload is marshalled back to the UI
            // dispatcher. If there is no running application, nothing is loaded.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // A new search term starts again from the first page rather than staying on a page
                // that may no longer exist.
                GridPage = 1;
                return RunExclusiveAsync(LoadGridProductsAsync);
            });
        }, TaskScheduler.Default);
    }

    // ── Form Entry Mode ──────────────────────────────────────────────────────
#if LEGACY_DUPLICATE
    [ObservableProperty] private bool _isFormEntryMode = false;
#endif

    partial void OnIsFormEntryModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

    // ── Print Options ──────────────────────────────────────────────────────
#if LEGACY_DUPLICATE
    [ObservableProperty] private bool _printOnPayThermal = true;
    [ObservableProperty] private bool _printOnPayA4;
#endif

    /// <summary>
    /// Each toggle saves the print choice immediately, so there is no separate save step.
    /// </summary>
    partial void OnPrintOnPayThermalChanged(bool value) => SavePrintChoice();
    partial void OnPrintOnPayA4Changed(bool value) => SavePrintChoice();
}
