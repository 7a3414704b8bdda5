/*
 * Holds the purchase invoice screen's state for the item entry form, the supplier picker, bill
 * totals, viewing a saved invoice and the void prompt. Each field is private and marked with
 * ObservableProperty, so the CommunityToolkit source generator adds a public property that raises
 * PropertyChanged for WPF bindings and for the rest of this partial class. Two fields do more:
 * changing the viewed invoice also notifies its dependent properties, and changing the last saved
 * invoice id refreshes whether the two print commands can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Localization;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    // ── Form fields ──
    [ObservableProperty] private string formSearchText = "";
    /// <summary>
    /// Quantity, cost and discount are held as text rather than numbers; quantity starts at "1" and
    /// cost and discount start empty.
    /// </summary>
    [ObservableProperty] private string formQtyText = "1";
    [ObservableProperty] private string formCostText = "";
    [ObservableProperty] private string formDiscountText = "";
    [ObservableProperty] private bool isFormDropDownOpen;

    // ── Supplier picker ──
    [ObservableProperty] private string supplierSearchText = "";
    [ObservableProperty] private SupplierListItemDto? supplierPick;
    [ObservableProperty] private bool isSupplierDropDownOpen;

    // ── Picker selections ──
    [ObservableProperty] private string scanInput = "";
    [ObservableProperty] private bool showSearchResults;
    [ObservableProperty] private SupplierListItemDto? selectedSupplier;
    [ObservableProperty] private PurchaseOrderListItemDto? selectedPurchaseOrder;
    [ObservableProperty] private WarehouseDto? selectedWarehouse;
    [ObservableProperty] private decimal supplierBalance;

    // ── Bill fields ──
    [ObservableProperty] private string? referenceNo = "";
    [ObservableProperty] private decimal otherCharges;
    [ObservableProperty] private decimal paidAmount;
    [ObservableProperty] private string selectedPaymentMode = "Cash";
    [ObservableProperty] private string? notes = "";
    [ObservableProperty] private bool showNoteEntry;

    [ObservableProperty] private string? statusMessage = "";
    [ObservableProperty] private PurchaseLineViewModel? selectedCartLine;
    [ObservableProperty] private string batchScanInput = "";

    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// An int rather than a bool, because the generated setter raises no notice when the value is
    /// unchanged, so each signal needs a new value.
    /// </summary>
    [ObservableProperty] private int shakeSignal;
    /// <summary>Bill-level discount input — interpreted by BillDiscountIsPercent.</summary>
    [ObservableProperty] private decimal billDiscountInput;
    [ObservableProperty] private bool billDiscountIsPercent;

    // View Invoice state (read-only mode)
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewingInvoice))]
    [NotifyPropertyChangedFor(nameof(IsNotViewingInvoice))]
    [NotifyPropertyChangedFor(nameof(ViewedInvoiceSummary))]
    [NotifyPropertyChangedFor(nameof(ViewedInvoiceNote))]
    [NotifyPropertyChangedFor(nameof(CanModifyViewed))]
    [NotifyPropertyChangedFor(nameof(CanVoidViewed))]
    [NotifyPropertyChangedFor(nameof(NextInvoiceNoDisplay))]
    [NotifyPropertyChangedFor(nameof(CanPickPurchaseOrder))]
    private PurchaseInvoiceResultDto? viewedInvoice;
    /// <summary>
    /// The void prompt's open flag, the typed reason and a shake counter kept apart from
    /// shakeSignal.
    /// </summary>
    [ObservableProperty] private bool isVoidPromptOpen;
    [ObservableProperty] private string voidReasonInput = "";
    [ObservableProperty] private int voidShakeSignal;

    /// <summary>
    /// Starts null; each change also raises CanExecuteChanged on PrintA4Command and
    /// PrintGoodsReceivedNoteCommand, so WPF asks again whether those commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintA4Command))]
    [NotifyCanExecuteChangedFor(nameof(PrintGoodsReceivedNoteCommand))]
    private int? lastSavedInvoiceId;
}
