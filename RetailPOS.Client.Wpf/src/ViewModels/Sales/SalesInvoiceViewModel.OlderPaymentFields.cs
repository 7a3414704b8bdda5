using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
#if LEGACY_DUPLICATE
    [ObservableProperty]
    private bool isDiscountModePercent;

    [ObservableProperty]
    private decimal discountPercentInput;

    [ObservableProperty]
    private string paymentMode;

    [ObservableProperty]
    private decimal cashReceived;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private bool showNoteEntry;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private string terminalDisplay;

    [ObservableProperty]
    private string cashierDisplay;

    [ObservableProperty]
    private string currentDateTimeDisplay;

    [ObservableProperty]
    private int heldOrderCount;

    [ObservableProperty]
    private decimal todayTotalSales;

    [ObservableProperty]
    private int todayOrderCount;

    [ObservableProperty]
    private decimal todayTotalDiscount;

    [ObservableProperty]
    private decimal todayTotalTax;

    [ObservableProperty]
    private decimal todayNetSales;

    [ObservableProperty]
    private decimal todayAverageOrder;

    [ObservableProperty]
    private string prescriptionSearchText;

    [ObservableProperty]
    private int? loadedPrescriptionId;

    [ObservableProperty]
    private string? loadedPrescriptionPatientName;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private int shakeSignal;

    [ObservableProperty]
    private bool sendWhatsAppReceipt;

    [ObservableProperty]
    private bool sendSmsReceipt;

    [ObservableProperty]
    private string? customerPhoneForReceipt;

    [ObservableProperty]
    private int? openShiftId;

    [ObservableProperty]
    private decimal openingCashInput;

    [ObservableProperty]
    private bool needsShiftOpen;

    /// <summary>
    /// Changing the last completed invoice re-queries whether A4 and delivery-note printing can
    /// run, so those buttons enable only once an invoice exists.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintA4Command))]
    [NotifyCanExecuteChangedFor(nameof(PrintDeliveryNoteCommand))]
    private int? lastCompletedInvoiceId;

    [ObservableProperty]
    private string? splitSummary;

    partial void OnNextInvoiceNoChanged(string value)
    {
        OnPropertyChanged(nameof(NextInvoiceNoDisplay));
    }

    partial void OnCustomerSearchTextChanged(string value)
    {
        // Skips filtering while the pick is being synced, or when the text merely echoes the
        // picked customer's name, so choosing a customer does not re-filter the list down to
        // itself.
        if (_syncingCustomerPick || CustomerPick is not null && value == CustomerPick.Name)
            return;
        FilterCustomers(value);
    }

    partial void OnCustomerPickChanged(CustomerListItemDto? value)
    {
        // A null pick or a change made during sync must not overwrite the selected customer.
        if (_syncingCustomerPick || value is null)
            return;
        // The reference check avoids re-raising the selected-customer change when it already holds
        // this item.
        if (!ReferenceEquals(value, SelectedCustomer))
            SelectedCustomer = value;
    }

    partial void OnIsVisualGridModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ProductRowHeight));
        OnPropertyChanged(nameof(CartRowHeight));
        OnPropertyChanged(nameof(ShowPrescriptionSearch));
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

    partial void OnIsFormEntryModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(EntryModeButtonText));
    }

    partial void OnPrintOnPayThermalChanged(bool value)
    {
        // Each toggle of a print-on-pay choice is saved straight away.
        SavePrintChoice();
    }

    partial void OnPrintOnPayA4Changed(bool value)
    {
        SavePrintChoice();
    }

    partial void OnSelectedGridCategoryChanged(CategoryDto? value)
    {
        // Loads go through the exclusive runner so quick category clicks do not start overlapping
        // product loads.
        RunExclusiveAsync(LoadGridProductsAsync);
    }

    partial void OnPricesIncludeVatChanged(bool value)
    {
        // Every cart line takes the new VAT mode before totals are recomputed; otherwise totals
        // would mix inclusive and exclusive prices.
        foreach (var line in CartLines)
            line.PricesIncludeVat = value;
        RecalculateTotals();
    }

    partial void OnSelectedFormProductChanged(FormEntryProductOption? value)
    {
        OnPropertyChanged(nameof(FormProductInfo));
        if (value != null)
            FormPriceText = value.SalePrice.ToString("0.##");
        OnPropertyChanged(nameof(FormAmount));
    }

    partial void OnFormSearchTextChanged(string value)
    {
        // Text equal to the selected product's name comes from the selection itself, so the filter
        // is left unchanged.
        if (SelectedFormProduct != null && value == SelectedFormProduct.Name)
            return;
        ApplyFormFilter(value);
    }

    partial void OnFormQtyTextChanged(string value)
    {
        // The form amount is derived from quantity, price and discount text, so each of those
        // edits re-raises it.
        OnPropertyChanged(nameof(FormAmount));
    }

    partial void OnFormPriceTextChanged(string value)
    {
        OnPropertyChanged(nameof(FormAmount));
    }

    partial void OnFormDiscountTextChanged(string value)
    {
        OnPropertyChanged(nameof(FormAmount));
    }
#endif
}
